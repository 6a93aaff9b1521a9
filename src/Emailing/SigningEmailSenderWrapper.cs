/*
 * Signs outgoing email before passing it to another sender. Each message gets signature headers
 * generated from the notification sender address, its joined To recipients and its subject, and is
 * then forwarded to the wrapped IKseEmailSender. Plain messages are first wrapped so that both
 * overloads share the signing path.
 */
using BusinessRules.Scanning;
using Common.Emailing;
using Enterprise.Common.Mailing;

namespace Watchdog.Implementation.Emailing
{
    public class SigningEmailSenderWrapper : IKseEmailSender
    {
        private readonly IKseEmailSender _wrappedEmailSender;
        private readonly SignatureHeadersGenerator _signatureHeadersGenerator;
        private readonly INotificationsSenderAddressProvider _notificationsSenderAddressProvider;


        public SigningEmailSenderWrapper(
            IKseEmailSender wrappedEmailSender, 
            SignatureHeadersGenerator signatureHeadersGenerator,
            INotificationsSenderAddressProvider notificationsSenderAddressProvider)
        {
            _wrappedEmailSender = wrappedEmailSender;
            _signatureHeadersGenerator = signatureHeadersGenerator;
            _notificationsSenderAddressProvider = notificationsSenderAddressProvider;
        }

        public void SendEmail(IEmailMessage message)
        {
            // Wrapping gives a message without a header collection one, so it can go through the
            // signing overload below.
            SendEmail(new EmailMessageWithHeaders(message));
        }


        public void SendEmail(IEmailMessageWithHeaders message)
        {
            var headers = _signatureHeadersGenerator.GenerateHeaders(
                _notificationsSenderAddressProvider.GetSenderAddress(),
                message.ToRecipients.JoinEmails(),
                message.Subject);

            // The id and all three headers are set on the message before it is handed on, so the
            // wrapped sender sends the signed form.
            message.MessageId = headers.MessageId.Value;
            message.Headers.Add(headers.ServerId);
            message.Headers.Add(headers.Signature);
            message.Headers.Add(headers.Time);

            _wrappedEmailSender.SendEmail(message);
        }
    }
}
