/*
 * Polls every 30 seconds while IsEnabled is true. Each poll builds a brief dashboard snapshot and
 * compares each monitored module's state with the snapshot from the previous poll. The modules
 * compared are antispam, attachment filtering, mailbox antivirus, transport antivirus and the SQL
 * server. On a change, the poll writes an event-log entry and may raise KSC events through
 * per-module callbacks. The new snapshot becomes the stored one only after every comparison has
 * run.
 */
using System;
using Common.Dashboard;
using Enterprise.Common;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Threading;
using Enterprise.Ksc.Integration.Interfaces;
using Kse.Ksc.Integration.Interfaces;

namespace Watchdog.Implementation.Dashboard
{
    // Daemon which periodically checks all products state.
    // Exceptions: No exceptions are thrown by constructor.
    // Thread-safety: Is thread safe.
    public sealed class ModulesStateMonitoringDaemon : Daemon
    {
        #region Dependencies

        private readonly DashboardDataBuilder _dashboardDataBuilder;
        private readonly IEventLogLogger _eventLog;
        private readonly IKseProductSpecificKscEventsNotifier _kscEventsNotifier;
        private readonly IResourceProvider _resourceProvider; 

        #endregion

        #region Auxiliary data

        /// <summary>
        /// Holds the previous poll's snapshot. It starts as a default DashboardBriefData, so the
        /// first poll compares against whatever states that default carries.
        /// </summary>
        private DashboardBriefData _dashboardBriefData = new DashboardBriefData();

        #endregion


        // Initializes an instance of the class.
        // Exceptions: Doesn't throw any exceptions.
        public ModulesStateMonitoringDaemon(DashboardDataBuilder dashboardDataBuilder, IEventLogLogger eventLogLogger,
            IKseProductSpecificKscEventsNotifier kscEventsNotifier, IResourceProvider resourceProvider, IDelayedJobExecuter delayedJobExecuter,
            IComponentLogger logger) : base(delayedJobExecuter, logger)
        {
            _dashboardDataBuilder = dashboardDataBuilder;
            _eventLog = eventLogLogger;
            _kscEventsNotifier = kscEventsNotifier;
            _resourceProvider = resourceProvider;
            // StartJob is called last, after every field the poll reads has been assigned.
            StartJob();
        }

        /// <summary>
        /// When false, each poll returns at once without building data or replacing the stored
        /// snapshot. The first poll after re-enabling therefore compares against the snapshot taken
        /// before disabling.
        /// </summary>
        public bool IsEnabled { private get; set; } = true;


        #region Daemon's members

        protected override TimeSpan PollPeriod
        {
            get { return TimeSpan.FromSeconds(30); }
        }


        protected override void Poll()
        {
            if (!IsEnabled) return;
            // The new snapshot is kept in a local. The field still holds the old one until every
            // comparison below has run.
            var dashboardBriefData = _dashboardDataBuilder.BuildBriefData();
            // For the four product modules, the off callback sends the module's switched-off KSC
            // event, and errors go to LogComponentError as a generic component-error event. No on
            // callback is passed, so a change to SwitchedOn only writes to the event log. All four
            // share event id 1009.
            LogIfModuleStateChanged(_dashboardBriefData.DeploymentDetails.Antispam, dashboardBriefData.DeploymentDetails.Antispam,
                1009, "AntispamScanner",
                newModuleState => _resourceProvider.GetString_ModuleDiagnostics_AntispamModuleState(GetLocalizedModuleState(newModuleState)),
                _kscEventsNotifier.KscEventSettingsFactory.CreateAntispamSwitchedOffEventSettings,
                _kscEventsNotifier.KscEventSettingsFactory.CreateAntispamSwitchedOnEventSettings,
                _kscEventsNotifier.NotifyEvent, LogComponentError);
            LogIfModuleStateChanged(_dashboardBriefData.DeploymentDetails.AttachmentFiltering,
                dashboardBriefData.DeploymentDetails.AttachmentFiltering, 1009, "AttachmentFiltering",
                newModuleState => _resourceProvider.GetString_ModuleDiagnostics_AttachmentFilteringModuleState(GetLocalizedModuleState(newModuleState)),
                _kscEventsNotifier.KscEventSettingsFactory.CreateAttachmentFilteringSwitchedOffEventSettings,
                _kscEventsNotifier.KscEventSettingsFactory.CreateAttachmentFilteringSwitchedOnEventSettings,
                _kscEventsNotifier.NotifyEvent, LogComponentError);
            LogIfModuleStateChanged(_dashboardBriefData.DeploymentDetails.MailboxAntivirus, dashboardBriefData.DeploymentDetails.MailboxAntivirus,
                1009, "AntivirusMailboxAgent",
                (newModuleState => _resourceProvider.GetString_ModuleDiagnostics_MailboxAntivirusModuleState(GetLocalizedModuleState(newModuleState))),
                _kscEventsNotifier.KscEventSettingsFactory.CreateAntivirusForMailboxSwitchedOffEventSettings,
                _kscEventsNotifier.KscEventSettingsFactory.CreateAntivirusForMailboxSwitchedOnEventSettings,
                _kscEventsNotifier.NotifyEvent, LogComponentError);
            LogIfModuleStateChanged(_dashboardBriefData.DeploymentDetails.TransportAntivirus, dashboardBriefData.DeploymentDetails.TransportAntivirus,
                1009, "AntivirusTransportAgent",
                (newModuleState => _resourceProvider.GetString_ModuleDiagnostics_TransportAntivirusModuleState(GetLocalizedModuleState(newModuleState))),
                _kscEventsNotifier.KscEventSettingsFactory.CreateAntivirusForTransportSwitchedOffEventSettings,
                _kscEventsNotifier.KscEventSettingsFactory.CreateAntivirusForTransportSwitchedOnEventSettings,
                _kscEventsNotifier.NotifyEvent, LogComponentError);

           // The factories are held in locals because the SQL error callback below calls the error
           // factory itself.
           var createSqlErrorEventSettings = _kscEventsNotifier.KscEventSettingsFactory.CreateSqlErrorEventSettings;
           var createSqlAccessRestoredEventSettings = _kscEventsNotifier.KscEventSettingsFactory.CreateSqlAccessRestoredEventSettings;
            // The database uses event id 1010 and its own state wording. The off callback is
            // Actions.DoNothing. Errors raise the SQL error event instead of the generic
            // component-error event. The access-restored event is sent only when the old state
            // matches FailedBecauseOfError. For example, FailedBecauseOfError to SwitchedOn sends
            // it, while NotInstalled to SwitchedOn sends nothing.
            LogIfModuleStateChanged(_dashboardBriefData.DeploymentDetails.SqlServer,
                dashboardBriefData.DeploymentDetails.SqlServer, 1010, "Database",
                newModuleState => _resourceProvider.GetString_ModuleDiagnostics_DatabaseState(GetLocalizedSqlState(newModuleState)),
                createSqlErrorEventSettings,
                createSqlAccessRestoredEventSettings, Actions.DoNothing, description => _kscEventsNotifier.NotifyEvent(createSqlErrorEventSettings().ToKscEventWithDescription(description)),
                NotifyIfOldStateMatches(ProductComponentState.FailedBecauseOfError));

            // Assigned only after all comparisons, so each comparison sees the previous poll's
            // states. If any call above throws, the old snapshot stays and the next poll compares
            // against it again.
            _dashboardBriefData = dashboardBriefData;
        }

        #endregion

        private string GetLocalizedModuleState(ProductComponentState moduleState) => AttributeBasedEnumValueLocalizer<ProductComponentState>.GetLocalizedValue(moduleState, _resourceProvider);

        /// <summary>
        /// SwitchedOn is worded as SQL being available. WorksOk and FailedBecauseOfError use the
        /// generic attribute-based localization. Any other state throws ContractViolationException.
        /// </summary>
        private string GetLocalizedSqlState(ProductComponentState sqlState)
        {
            switch (sqlState)
            {
                case ProductComponentState.SwitchedOn:
                    return _resourceProvider.GetString_ModuleDiagnostics_SqlAvaliable();

                case ProductComponentState.WorksOk:
                case ProductComponentState.FailedBecauseOfError:
                    return GetLocalizedModuleState(sqlState);

                default:
                    throw new ContractViolationException($"{sqlState} is incorrect value for DB component state");
            }
        }

        /// <summary>
        /// Returns the on callback for the database. It captures the state to match and forwards
        /// the already built event only when the state before the change equals it.
        /// </summary>
        private Action<ProductComponentState, KscEvent> NotifyIfOldStateMatches(ProductComponentState moduleStateToMatch)
        {
            return (oldState, kscEvent) =>
            {
                if (oldState == moduleStateToMatch)
                {
                    _kscEventsNotifier.NotifyEvent(kscEvent);
                }
            };
        }


        /// <summary>
        /// Reacts only to a change of state, choosing the reaction by the new state. The message is
        /// built for the new state before the switch, so it is computed even for states that then
        /// return silently. Omitted callbacks default to null and are skipped.
        /// </summary>
        private void LogIfModuleStateChanged(ProductComponentStateWithDescription oldModuleState, ProductComponentStateWithDescription newModuleState,
            int eventId, string componentName, Func<ProductComponentState, string> getModuleStateChangeMessage, Func<KscEventSettings> createComponentTurnedOffEventSettings,
            Func<KscEventSettings> createComponentTurnedOnEventSettings, Action<KscEvent> componentTurnedOffAction = null, 
            Action<string> componentWorksWithErrorAction = null, Action<ProductComponentState, KscEvent> componentTurnedOnAction = null)
        {
            // Only State is compared. A module that stays FailedBecauseOfError with a different
            // ErrorMessage produces nothing.
            if (oldModuleState.State == newModuleState.State) return;
            var moduleStateMessage = getModuleStateChangeMessage(newModuleState.State);
            switch (newModuleState.State)
            {
                // Changes to WorksOk, NotSupported or NotInstalled are neither logged nor
                // notified.
                case ProductComponentState.WorksOk:
                case ProductComponentState.NotSupported:
                case ProductComponentState.NotInstalled:
                    return;
                case ProductComponentState.SwitchedOff:
                    _eventLog.Write(moduleStateMessage, EventSeverity.Warning, componentName, eventId);
                    // With a null callback, the null-conditional call skips evaluating its
                    // argument, so the event-settings factory is not called either.
                    componentTurnedOffAction?.Invoke(createComponentTurnedOffEventSettings().ToKscEventWithDescription(moduleStateMessage));
                    return;
                case ProductComponentState.FailedBecauseOfError:
                    // The error text follows the localized state message on a new line. The same
                    // combined text goes to the event log and to the error callback.
                    var messageWithErrorDescription = moduleStateMessage + Environment.NewLine + newModuleState.ErrorMessage;
                    _eventLog.Write(messageWithErrorDescription, EventSeverity.Error, componentName, eventId);
                    componentWorksWithErrorAction?.Invoke(messageWithErrorDescription);
                    return;
                case ProductComponentState.SwitchedOn:
                    // The Information entry is written only when recovering from off or error. For
                    // example, NotInstalled to SwitchedOn writes no entry, yet the on callback
                    // below still runs with the old state.
                    if (oldModuleState.State == ProductComponentState.SwitchedOff ||
                        oldModuleState.State == ProductComponentState.FailedBecauseOfError)
                    {
                        _eventLog.Write(moduleStateMessage, EventSeverity.Information, componentName, eventId);
                    }
                    componentTurnedOnAction?.Invoke(oldModuleState.State, createComponentTurnedOnEventSettings().ToKscEventWithDescription(moduleStateMessage));
                    return;

                default:
                    // An unhandled state throws out of Poll before the stored snapshot is
                    // replaced.
                    throw new InvalidEnumValueException(newModuleState.State);
            }
        }

        #region Auxiliary methods

        /// <summary>
        /// Serves as the error callback for the four product modules. It wraps the description in a
        /// generic component-error KSC event.
        /// </summary>
        private void LogComponentError(string description)
        {
             _kscEventsNotifier.NotifyEvent(_kscEventsNotifier.KscEventSettingsFactory.CreateComponentErrorEventSettings().ToKscEventWithDescription(description));
        }

        #endregion
    }
}
