/*
 * Keeps a local timed scheduler in step with a schedule provider, reloading all task schedules
 * whenever the provider signals an update.
 */
using System;
using System.Linq;
using Enterprise.Common;
using Enterprise.Common.Scheduling;
using Enterprise.Common.Scheduling.LocalTimedScheduling;
using Enterprise.Common.Threading;
using Enterprise.Scheduling;

namespace Watchdog.Implementation.Scheduling
{
    public sealed class ScheduleProviderDrivenScheduler : IDisposable
    {
        private readonly IScheduleProvider _scheduleProvider;


        private readonly LocalTimedScheduler _scheduler;


        public ScheduleProviderDrivenScheduler(
            ITaskManager taskManager,
            ICurrentTimeProvider currentTimeProvider,
            IDelayedJobExecuter delayedJobExecuter,
            IScheduleProvider scheduleProvider)
        {
            _scheduleProvider = scheduleProvider;

            _scheduler = new LocalTimedScheduler(
                delayedJobExecuter, 
                new TaskManagerToTaskRunnerFactoryAdapter(taskManager), 
                currentTimeProvider, 
                TimeSpan.FromSeconds(1));

            _scheduleProvider.Updated += ProviderUpdated;
            // The direct call loads the schedules present at construction, since subscribing alone
            // loads nothing until the next Updated event.
            ProviderUpdated();
        }


        public void Dispose()
        {
            _scheduler.Dispose();
        }


        private void ProviderUpdated()
        {
            // ToList takes a snapshot of the provider's schedules, so the scheduler gets a fixed
            // list each time.
            _scheduler.UpdateSchedules(_scheduleProvider.TaskSchedules.ToList());
        }
    }
}
