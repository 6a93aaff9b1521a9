/*
 * Logs task execution state changes from the scheduler. Tasks listed in
 * ImportantTasksLocalizedNames get a localized message written with the new state as its event
 * type, and all others get a plain Debug entry with their id and state.
 */
using System;
using System.Collections.Generic;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Scheduling;

namespace Watchdog.Implementation.Logging
{
    public sealed class TaskStateLogger
    {
        private readonly IComponentLogger<ExecutionState> _logger;
        private readonly IResourceProvider _resourceProvider;
        

        public TaskStateLogger(IComponentLogger<ExecutionState> logger, IResourceProvider resourceProvider)
        {
            _logger = logger;
            _resourceProvider = resourceProvider;
            
            // Starting empty means every task is logged at Debug until the map is assigned.
            ImportantTasksLocalizedNames = new Dictionary<string, string>();
        }


        /// <summary>
        /// Keys are task ids and values are the localized names used in messages.
        /// </summary>
        public IDictionary<string, string> ImportantTasksLocalizedNames { private get; set; }


        public void TaskStateChanged(object sender, ExecutionStateChangedEventArgs args)
        {
            if (ImportantTasksLocalizedNames.ContainsKey(args.TaskId))
                _logger.Write(GetLogMessage(args), args.NewState);
            else
                _logger.Write(EventSeverity.Debug, string.Format("Task state changed: TaskId={0}, NewState={1}", args.TaskId, args.NewState));
        }

        private string GetLogMessage(ExecutionStateChangedEventArgs stateChangedEventArgs)
        {
            
            var taskLocalizedName = ImportantTasksLocalizedNames[stateChangedEventArgs.TaskId];
            // Only Aborting, Pending, Started and Stopped have messages; any other state throws
            // NotSupportedException, which propagates out of TaskStateChanged to the event raiser.
            switch (stateChangedEventArgs.NewState)
            {
                case ExecutionState.Aborting:
                    return _resourceProvider.GetString_Scheduling_TaskAborting(taskLocalizedName);
                case ExecutionState.Pending:
                    return _resourceProvider.GetString_Scheduling_TaskPending(taskLocalizedName);
                case ExecutionState.Started:
                    return _resourceProvider.GetString_Scheduling_TaskStarted(taskLocalizedName);
                case ExecutionState.Stopped:
                    return _resourceProvider.GetString_Scheduling_TaskStopped(taskLocalizedName);

                default:
                    throw new NotSupportedException();
            }
        }
    }
}
