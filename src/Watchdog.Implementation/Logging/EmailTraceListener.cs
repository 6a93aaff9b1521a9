/*
 * Emails each log message it receives to a configured recipient list, using a localized subject
 * naming this machine and a body built from the message's time stamp, severity, category and text.
 * Sending goes through an asynchronous sender, and errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Emailing;
using Enterprise.Common;
using Enterprise.Common.Collections;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Mailing;
using Enterprise.Localization;
using Enterprise.Logging.TraceListeners;

namespace Watchdog.Implementation.Logging
{
    public sealed class EmailTraceListener : ITraceListener, IDisposable
    {
        private readonly IAsyncEmailSender _emailSender;
        private readonly IComponentLogger _logger;
        private readonly IResourceProvider _resourceProvider;


        public EmailTraceListener(IAsyncEmailSender emailSender, IComponentLogger logger, IResourceProvider resourceProvider)
        {
            _emailSender = emailSender;
            _logger = logger;
            _resourceProvider = resourceProvider;
        }


        private IEnumerable<string> _toRecipients;


        public IEnumerable<string> ToRecipients
        {
            private get { return _toRecipients; }
            // Where is lazy, so blank entries are filtered each time the list is enumerated, and
            // later changes to the assigned sequence show through.
            set { _toRecipients = value.Where(recipient => !recipient.IsNullOrWhiteSpace()); }
        }


        public void Dispose()
        { }


        public void Write(LogMessage message)
        {
            // No usable recipient logs an error and sends nothing.
            if (!ToRecipients.Any())
            {
                _logger.WriteError(_resourceProvider.GetString_Mailer_RecepientAddressIsMissing());
                return;
            }


            try
            {
                var email = new EmailMessage();
                email.ToRecipients.AddRange(ToRecipients);
                email.Subject = GetSubject();
                email.Body = GetBodyText(message);


                _emailSender.AsyncSendEmail(email);
            }
            catch (Exception exception)
            {
                // Exceptions while building or handing over the email are logged, so Write does
                // not throw to its caller.
                _logger.WriteException(exception);
            }
        }

        private string GetSubject()
        {
            return _resourceProvider.GetString_Logging_ErrorEmailMessageSubject(Environment.MachineName);
        }

        private static string GetBodyText(LogMessage message)
        {
            // The general-format time stamp, severity and category are separated by spaces,
            // followed by a colon and the message text.
            return string.Format("{0:G} {1} {2}: {3}", message.TimeStamp, message.Severity, message.Category,
                                 message.Message);
        }
    }
}
