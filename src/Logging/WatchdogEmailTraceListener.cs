/*
 * Gates an inner EmailTraceListener on notification settings: log messages are emailed only when
 * error notifications go to additional addresses, to the administrator, or to both. Both settings
 * subsets arrive through property setters, and each assignment rebuilds the recipient list, so the
 * two may be set in either order. Until both are set, emailing stays off and Write drops every
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Emailing;
using Configuration.SecurityForExchange;
using Configuration.SecurityForExchange.Notifications;
using Enterprise.Common;
using Enterprise.Configuration.Subsets.Notifications;
using Enterprise.Logging.TraceListeners;

namespace Watchdog.Implementation.Logging
{
    public sealed class WatchdogEmailTraceListener : ITraceListener, IDisposable
    {
        /// <summary>
        /// Stays false until both subsets are assigned and at least one error notification target
        /// is enabled.
        /// </summary>
        private bool _isEmailingEnabled;
        private INotificationListSubset5 _notificationListSubset;
        private IEmailSendingSettingsSubset _emailSendingSettingsSubset;


        private readonly EmailTraceListener _emailTraceListener;


        public WatchdogEmailTraceListener(
            IAsyncEmailSender emailSender,
            Enterprise.Common.Logging.IComponentLogger logger,
            Enterprise.Common.Localizing.IResourceProvider resourceProvider)
        {
            _emailTraceListener = new EmailTraceListener(emailSender, logger, resourceProvider);
        }


        public IEmailSendingSettingsSubset EmailSendingSettingsSubset
        {
            get { return _emailSendingSettingsSubset; }
            set
            {
                _emailSendingSettingsSubset = value;
                InitializeTraceListenerSettings();
            }
        }


        public INotificationListSubset5 NotificationListSubset
        {
            get { return _notificationListSubset; }
            set
            {
                _notificationListSubset = value;
                InitializeTraceListenerSettings();
            }
        }


        public void Write(LogMessage message)
        {
            if (_isEmailingEnabled)
                _emailTraceListener.Write(message);
        }


        public void Dispose()
        {
            _emailTraceListener.Dispose();
        }


        private void InitializeTraceListenerSettings()
        {
            // With only one subset set, nothing is computed yet.
            if (_notificationListSubset == null || _emailSendingSettingsSubset == null)
                return;

            _isEmailingEnabled = (_notificationListSubset.ErrorsNotificationsSettings.DoSendToAdditionalAddresses ||
                _notificationListSubset.ErrorsNotificationsSettings.DoSendToAdministrator); 

            // When both targets are off the recipient list is not rebuilt, but Write checks the
            // flag first, so the old list is never used.
            if (!_isEmailingEnabled)
                return;

            // Example: additional addresses enabled and administrator disabled yields only the
            // split additional addresses; both enabled yields the additional addresses followed by
            // the administrator address.
            var recipients = new List<string>();

            if (_notificationListSubset.ErrorsNotificationsSettings.DoSendToAdditionalAddresses)
                recipients.AddRange(EmailHelper.SplitRecipients(_notificationListSubset.ErrorsNotificationsSettings.AdditionalAddresses));
            if (_notificationListSubset.ErrorsNotificationsSettings.DoSendToAdministrator)
                recipients.AddRange(EmailHelper.SplitRecipients(_emailSendingSettingsSubset.AdministratorEmailAddress));

            // Blank entries left by splitting are dropped before the list is handed over.
            _emailTraceListener.ToRecipients = recipients.Where(address => address.IsNotBlank());
        }
    }
}
