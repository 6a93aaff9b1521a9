/*
 * Tests the antispam update schedule and the logging of task states. The class is its own clock in
 * UTC: RunAfter moves _now forward and then runs the scheduler's queued job, so time passes only
 * when a test says so. Each state change is recorded twice, as "TaskId State" in _states and,
 * through TaskStateLogger, as a message in the RecordingTraceListener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Configuration.SecurityForExchange.Updates;
using Enterprise.Common;
using Enterprise.Common.Logging;
using Enterprise.Configuration;
using Enterprise.Scheduling;
using Watchdog.Implementation.Logging;
using Watchdog.Implementation.Scheduling;
using Watchdog.Implementation.Service;
using Xunit;

namespace Watchdog.Tests
{
    public sealed class SchedulingTests : ICurrentTimeProvider
    {
        private const string TaskId = WatchdogService.AntispamUpdateTaskId;
        private readonly ManualJobExecuter _jobs = new();
        private readonly UpdaterTaskManager _taskManager = new();
        private readonly List<string> _states = new();
        private readonly RecordingTraceListener _log = new();
        private readonly AntispamUpdaterScheduleProvider _schedule;
        private DateTime _now;

        public SchedulingTests()
        {
            _taskManager.TaskStateChanged += (sender, args) => _states.Add($"{args.TaskId} {args.NewState}");
            // Only the antispam update task gets a localized name; other tasks are logged with
            // their raw ids at debug level.
            _taskManager.TaskStateChanged += new TaskStateLogger(new ComponentLogger<ExecutionState>("Scheduling", _log), TestKit.Strings)
            {
                ImportantTasksLocalizedNames = new Dictionary<string, string> { [TaskId] = TestKit.Strings.GetString("Scheduling_AntispamUpdateTaskName") }
            }.TaskStateChanged;
            _schedule = new AntispamUpdaterScheduleProvider(this);
            // The scheduler is not kept in a field; it runs through the job it registers on _jobs.
            new ScheduleProviderDrivenScheduler(_taskManager, this, _jobs, _schedule);
        }

        public TimeZoneInfo LocalTimeZoneInfo => TimeZoneInfo.Utc;

        public DateTime GetCurrentUtcTime() => _now;

        public DateTime GetCurrentLocalTime() => _now;

        [Fact]
        public void AnEnabledScheduleRunsTheTaskOnceItsPeriodHasPassed()
        {
            SetSchedule(true, 60);
            // The period is 60 minutes. After 59 minutes nothing has run; one more minute reaches
            // the period, and the task goes Pending, Started, Stopped.
            RunAfter(59);
            Assert.Empty(_states);
            RunAfter(1);
            Assert.Equal(new[] { "AntispamUpdate Pending", "AntispamUpdate Started", "AntispamUpdate Stopped" }, _states);
        }

        [Fact]
        public void DisablingTheScheduleTakesEffectAtOnce()
        {
            SetSchedule(true, 60);
            RunAfter(30);
            // Disabling halfway through the period means nothing runs, even ten periods later.
            SetSchedule(false, 60);
            RunAfter(600);
            Assert.Empty(_states);
        }

        [Fact]
        public void StatesOfTheAntispamUpdateAreLoggedInWords()
        {
            _taskManager.RunTask(TaskId);
            Assert.Equal(new[] { "is pending", "started", "stopped" }.Select(state => "Task \"Anti-Spam database update\" " + state),
                _log.Messages.Select(message => message.Message));
        }

        [Fact]
        public void StatesOfOtherTasksAreLoggedForDebugging()
        {
            _taskManager.RunTask("Other");
            Assert.Equal(EventSeverity.Debug, _log.Messages[0].Severity);
            Assert.Equal("Task state changed: TaskId=Other, NewState=Pending", _log.Messages[0].Message);
        }

        private void SetSchedule(bool isEnabled, int minutes)
        {
            // A new subset object with only these three properties set.
            var subset = new SubsetTypeManager().CreateObject<IAntispamUpdaterTaskSubset>();
            (subset.TaskId, subset.IsEnabled, subset.Period) = (TaskId, isEnabled, TimeSpan.FromMinutes(minutes));
            _schedule.AntispamUpdaterTaskSubset = subset;
        }

        private void RunAfter(int minutes)
        {
            // Time moves before the jobs run, so the scheduler sees the new time.
            _now += TimeSpan.FromMinutes(minutes);
            _jobs.RunAll();
        }
    }
}
