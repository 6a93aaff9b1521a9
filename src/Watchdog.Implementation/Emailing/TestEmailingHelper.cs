/*
 * Sends one localized test message and reports the outcome as a bool, logging success at
 * Information and any failure at Warning with the exception text.
 */
using System;
using System.Collections.Generic;
using Enterprise.Common;
using Enterprise.Common.Collections;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Mailing;
using Enterprise.Localization;

namespace Watchdog.Implementation.Emailing
{
    public static class TestEmailingHelper
    {
        public static bool TrySendTestMessage(Func<IEmailSender> emailSenderCreator, IList<string> toRecipients, IComponentLogger logger, IResourceProvider resourceProvider)
        {
            try
            {
                var sender = emailSenderCreator();
                // A null sender throws here and is caught below, so it reports false like any
                // other failure.
                Guard.CheckNotNull(sender, () => new ContractViolationException("emailSenderCreator returned null"));

                var message = new EmailMessage();
                message.ToRecipients.AddRange(toRecipients);

                message.Subject = resourceProvider.GetString_Service_Watchdog_EmailSendingTestMessageSubject();
                message.Body = resourceProvider.GetString_Service_Watchdog_EmailSendingTestMessageBody();

                sender.SendEmail(message);

                // This log call is inside the try block, so if it throws, the test is reported as
                // failed even though SendEmail returned.
                logger.Write(EventSeverity.Information, resourceProvider.GetString_Service_Watchdog_ItemSentSuccessfully(resourceProvider.GetString_Service_Watchdog_EmailSendingTestMessageBody()));

                return true;
            }
            catch (Exception exception)
            {
                // The exception text and the test message body are both formatted into the
                // warning.
                logger.Write(EventSeverity.Warning, resourceProvider.GetString_Service_Watchdog_ItemIsNotSent(
                        exception.ToString(),
                        resourceProvider.GetString_Service_Watchdog_EmailSendingTestMessageBody()));

                return false;
            }
        }

    }
}
