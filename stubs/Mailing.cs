// Replaces the maker's and the product's mail types: messages, senders, the async sender over a limited
// queue, signature headers, the error describer. Stands in for Exchange Web Services: each message is
// delivered as an .eml file into the mail folder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Configuration.SecurityForExchange;
using Enterprise.Common;
using Enterprise.Common.Collections;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Mailing;
using Enterprise.Common.Threading;
using Enterprise.Configuration;

namespace Enterprise.Common.Mailing
{
    public interface IEmailMessage
    {
        IList<string> ToRecipients { get; }

        string Subject { get; set; }

        string Body { get; set; }
    }

    public interface IEmailMessageWithHeaders : IEmailMessage
    {
        string MessageId { get; set; }

        IList<KeyValuePair<string, string>> Headers { get; }
    }

    public interface IEmailSender
    {
        void SendEmail(IEmailMessage message);
    }

    public class EmailMessage : IEmailMessage
    {
        public IList<string> ToRecipients { get; } = new List<string>();

        public string Subject { get; set; }

        public string Body { get; set; }
    }

    public sealed class EmailMessageWithHeaders : EmailMessage, IEmailMessageWithHeaders
    {
        public EmailMessageWithHeaders(IEmailMessage message)
        {
            ToRecipients.AddRange(message.ToRecipients);
            Subject = message.Subject;
            Body = message.Body;
        }

        public string MessageId { get; set; }

        public IList<KeyValuePair<string, string>> Headers { get; } = new List<KeyValuePair<string, string>>();
    }
}

namespace Common.Emailing
{
    public interface IKseEmailSender : IEmailSender
    {
        void SendEmail(IEmailMessageWithHeaders message);
    }

    public interface IAsyncEmailSender
    {
        void AsyncSendEmail(IEmailMessage message);
    }

    public interface IEmailAddressesTester
    {
        bool TrySendTestEmail(string toRecipients);
    }

    public interface IExchangeWebServiceTester
    {
        bool TrySendTestEmail(string webServiceAddress, string login, string password, string recipient);
    }

    public static class EmailHelper
    {
        public static IList<string> SplitRecipients(string recipients)
        {
            return (recipients ?? string.Empty).Split(';', ',').Select(address => address.Trim()).Where(address => address.Length > 0).ToList();
        }

        public static string JoinEmails(this IEnumerable<string> emails) => string.Join(";", emails);
    }

    // Queues a job a message; one worker thread sends them.
    public sealed class AsyncEmailSender : IAsyncEmailSender
    {
        private readonly IEmailSender _emailSender;
        private readonly LimitedQueue<Job> _queue;
        private readonly IComponentLogger _logger;

        public AsyncEmailSender(IEmailSender emailSender, LimitedQueue<Job> queue, IComponentLogger logger)
        {
            _emailSender = emailSender;
            _queue = queue;
            _logger = logger;
            new Thread(SendQueuedEmails) { IsBackground = true, Name = "Email sender" }.Start();
        }

        public void AsyncSendEmail(IEmailMessage message)
        {
            _queue.TryEnqueue(new Job(() => _emailSender.SendEmail(message)));
        }

        private void SendQueuedEmails()
        {
            while (true)
            {
                var job = _queue.Dequeue();
                try
                {
                    job.Execute();
                }
                catch (Exception exception)
                {
                    _logger.WriteException(exception);
                }
            }
        }
    }
}

namespace BusinessRules.Scanning
{
    public interface INotificationsSenderAddressProvider
    {
        string GetSenderAddress();
    }

    // The sender is the mailbox that the email sending settings log in with.
    public sealed class NotificationsSenderAddressProvider : INotificationsSenderAddressProvider
    {
        private readonly IConfigurationLoader _configurationLoader;

        public NotificationsSenderAddressProvider(IConfigurationLoader configurationLoader)
        {
            _configurationLoader = configurationLoader;
        }

        public string GetSenderAddress() => _configurationLoader.Load<IEmailSendingSettingsSubset>().Login;
    }

    public sealed class SignatureHeaders
    {
        public KeyValuePair<string, string> MessageId { get; set; }

        public KeyValuePair<string, string> ServerId { get; set; }

        public KeyValuePair<string, string> Time { get; set; }

        public KeyValuePair<string, string> Signature { get; set; }
    }

    // The signature is an HMAC over sender, recipients, subject and time, keyed by the server's key.
    public sealed class SignatureHeadersGenerator
    {
        private readonly string _serverId;
        private readonly byte[] _key;
        private readonly ICurrentTimeProvider _currentTimeProvider;

        public SignatureHeadersGenerator(string serverId, byte[] key, ICurrentTimeProvider currentTimeProvider)
        {
            _serverId = serverId;
            _key = key;
            _currentTimeProvider = currentTimeProvider;
        }

        public SignatureHeaders GenerateHeaders(string sender, string recipients, string subject)
        {
            var time = _currentTimeProvider.GetCurrentUtcTime().ToString("o");
            var signature = HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(string.Join("\n", sender, recipients, subject, time)));
            return new SignatureHeaders
            {
                MessageId = new KeyValuePair<string, string>("Message-ID", $"<{Guid.NewGuid():N}@{_serverId}>"),
                ServerId = new KeyValuePair<string, string>("X-KSE-ServerId", _serverId),
                Time = new KeyValuePair<string, string>("X-KSE-Time", time),
                Signature = new KeyValuePair<string, string>("X-KSE-Signature", Convert.ToBase64String(signature))
            };
        }
    }
}

namespace ExchangeWebServicesMailSender
{
    public enum LogEventType
    {
        [EventSeverity(EventSeverity.Warning)]
        HandledErrorOrWarning,
        [EventSeverity(EventSeverity.Error)]
        Error
    }

    public sealed class EwsMessageBuilderFactory
    {
        public string ExchangeWebServiceAddress { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public MailMessage CreateMessage(IEmailMessage message)
        {
            var mailMessage = new MailMessage { From = new MailAddress(Login), Subject = message.Subject, Body = message.Body };
            foreach (var recipient in message.ToRecipients)
                mailMessage.To.Add(recipient);
            if (message is IEmailMessageWithHeaders messageWithHeaders)
            {
                mailMessage.Headers.Add("Message-ID", messageWithHeaders.MessageId);
                foreach (var header in messageWithHeaders.Headers)
                    mailMessage.Headers.Add(header.Key, header.Value);
            }
            return mailMessage;
        }
    }

    // Stands in for the EWS client: a web service address that is not an absolute URI fails as a connection
    // would; otherwise the message is written as an .eml file into the mail folder.
    public sealed class ExchangeWebServicesEmailSender : Common.Emailing.IKseEmailSender
    {
        private readonly EwsMessageBuilderFactory _messageBuilderFactory;
        private readonly string _mailFolder;

        public ExchangeWebServicesEmailSender(EwsMessageBuilderFactory messageBuilderFactory, string mailFolder)
        {
            _messageBuilderFactory = messageBuilderFactory;
            _mailFolder = mailFolder;
        }

        public void SendEmail(IEmailMessage message)
        {
            if (!Uri.TryCreate(_messageBuilderFactory.ExchangeWebServiceAddress, UriKind.Absolute, out _))
                throw new WebException($"Unable to connect to the Exchange Web Service '{_messageBuilderFactory.ExchangeWebServiceAddress}'.", WebExceptionStatus.ConnectFailure);
            System.IO.Directory.CreateDirectory(_mailFolder);
            using var mailMessage = _messageBuilderFactory.CreateMessage(message);
            using var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = _mailFolder };
            client.Send(mailMessage);
        }

        public void SendEmail(IEmailMessageWithHeaders message) => SendEmail((IEmailMessage)message);
    }

    public sealed class ExchangeMailSendErrorDescriber
    {
        private readonly IResourceProvider _resourceProvider;

        public ExchangeMailSendErrorDescriber(IResourceProvider resourceProvider)
        {
            _resourceProvider = resourceProvider;
        }

        public string GetExceptionDescription(Exception exception)
        {
            return _resourceProvider.Format(exception is WebException ? "Mailer_ConnectionFailed" : "Mailer_SendFailed", exception.Message);
        }
    }
}
