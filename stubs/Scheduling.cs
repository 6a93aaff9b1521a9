// Replaces the maker's scheduling framework (task schedules, the local timed scheduler, the task manager
// adapter) and the product's updater schedule provider. Stands in for the updater's task manager: running
// a task raises its Pending, Started and Stopped states.
using System;
using System.Collections.Generic;
using System.Linq;
using Enterprise.Common;
using Enterprise.Common.Scheduling;
using Enterprise.Common.Threading;
using Enterprise.Configuration.Subsets.Updates;
using Enterprise.Scheduling;

namespace Enterprise.Scheduling
{
    public enum ExecutionState
    {
        Pending,
        Started,
        Aborting,
        Stopped
    }

    public sealed class ExecutionStateChangedEventArgs : EventArgs
    {
        public ExecutionStateChangedEventArgs(string taskId, ExecutionState newState)
        {
            TaskId = taskId;
            NewState = newState;
        }

        public string TaskId { get; }

        public ExecutionState NewState { get; }
    }

    public interface ITaskManager
    {
        event EventHandler<ExecutionStateChangedEventArgs> TaskStateChanged;

        void RunTask(string taskId);
    }

    public sealed class UpdaterTaskManager : ITaskManager
    {
        public event EventHandler<ExecutionStateChangedEventArgs> TaskStateChanged;

        public void RunTask(string taskId)
        {
            foreach (var state in new[] { ExecutionState.Pending, ExecutionState.Started, ExecutionState.Stopped })
                TaskStateChanged?.Invoke(this, new ExecutionStateChangedEventArgs(taskId, state));
        }
    }

    public sealed class TaskManagerToTaskRunnerFactoryAdapter
    {
        private readonly ITaskManager _taskManager;

        public TaskManagerToTaskRunnerFactoryAdapter(ITaskManager taskManager)
        {
            _taskManager = taskManager;
        }

        public Action CreateTaskRunner(string taskId) => () => _taskManager.RunTask(taskId);
    }
}

namespace Enterprise.Common.Scheduling
{
    public sealed class TaskSchedule
    {
        public TaskSchedule(string taskId, DateTime startTime, TimeSpan period)
        {
            TaskId = taskId;
            StartTime = startTime;
            Period = period;
        }

        public string TaskId { get; }

        public DateTime StartTime { get; }

        public TimeSpan Period { get; }
    }

    public interface IScheduleProvider
    {
        IEnumerable<TaskSchedule> TaskSchedules { get; }

        event Action Updated;
    }
}

namespace Enterprise.Common.Scheduling.LocalTimedScheduling
{
    // Checks the schedules at the given interval and starts each task that is due, then every period after.
    // A schedule updated with the same task and period keeps its next start.
    public sealed class LocalTimedScheduler : IDisposable
    {
        private readonly TaskManagerToTaskRunnerFactoryAdapter _taskRunnerFactory;
        private readonly ICurrentTimeProvider _currentTimeProvider;
        private readonly ICancelableDelayedJob _checkJob;
        private List<(TaskSchedule Schedule, DateTime NextStart)> _schedules = new List<(TaskSchedule, DateTime)>();

        public LocalTimedScheduler(IDelayedJobExecuter delayedJobExecuter, TaskManagerToTaskRunnerFactoryAdapter taskRunnerFactory,
            ICurrentTimeProvider currentTimeProvider, TimeSpan checkInterval)
        {
            _taskRunnerFactory = taskRunnerFactory;
            _currentTimeProvider = currentTimeProvider;
            _checkJob = delayedJobExecuter.StartPeriodicJob(checkInterval, StartDueTasks);
        }

        public void UpdateSchedules(IList<TaskSchedule> schedules)
        {
            lock (this)
            {
                _schedules = schedules.Select(schedule =>
                {
                    var kept = _schedules.FirstOrDefault(item => item.Schedule.TaskId == schedule.TaskId && item.Schedule.Period == schedule.Period);
                    return (schedule, kept.Schedule != null ? kept.NextStart : schedule.StartTime + schedule.Period);
                }).ToList();
            }
        }

        public void Dispose()
        {
            _checkJob.Cancel();
        }

        private void StartDueTasks()
        {
            var now = _currentTimeProvider.GetCurrentUtcTime();
            List<TaskSchedule> dueSchedules;
            lock (this)
            {
                dueSchedules = _schedules.Where(item => item.NextStart <= now).Select(item => item.Schedule).ToList();
                _schedules = _schedules.Select(item => item.NextStart <= now ? (item.Schedule, now + item.Schedule.Period) : item).ToList();
            }
            foreach (var schedule in dueSchedules)
                _taskRunnerFactory.CreateTaskRunner(schedule.TaskId)();
        }
    }
}

namespace Updater.BusinessRules.SecurityForExchange
{
    // Turns the updater's schedule (its task, whether it is enabled, its period) into task schedules.
    public class UpdaterScheduleProvider : IScheduleProvider
    {
        private readonly ICurrentTimeProvider _currentTimeProvider;
        private TaskSchedule[] _taskSchedules = new TaskSchedule[0];

        public UpdaterScheduleProvider(ICurrentTimeProvider currentTimeProvider)
        {
            _currentTimeProvider = currentTimeProvider;
        }

        public event Action Updated;

        public IEnumerable<TaskSchedule> TaskSchedules => _taskSchedules;

        protected IFrequentScheduleConfiguration UpdaterSchedule
        {
            set
            {
                _taskSchedules = value.IsEnabled
                    ? new[] { new TaskSchedule(value.TaskId, _currentTimeProvider.GetCurrentUtcTime(), value.Period) }
                    : new TaskSchedule[0];
                Updated?.Invoke();
            }
        }
    }
}
