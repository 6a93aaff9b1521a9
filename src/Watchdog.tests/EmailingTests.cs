/*
 * Tests the email paths: the test-mail senders of a running WatchdogService, the sender wrapper's
 * failure logging, the queue overflow logger and the trace listener that mails errors. The service
 * tests start a WatchdogService on a temporary folder with EWS settings, then read the mail files
 * it leaves in the Mail subfolder and its Watchdog.log. The other tests wire the parts directly,
 * with DelegateSender passing each message to a delegate, and read the RecordingTraceListener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Common.Emailing;
using Configuration.SecurityForExchange;
using Configuration.SecurityForExchange.Notifications;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Mailing;
using Enterprise.Common.Threading;
using Enterprise.Configuration;
using Enterprise.Logging.TraceListeners;
using ExchangeWebServicesMailSender;
using Watchdog.Implementation.Emailing;
using Watchdog.Implementation.Logging;
using Watchdog.Implementation.Service;
using Xunit;
using static Watchdog.Tests.TestKit;

namespace Watchdog.Tests
{
    public class EmailingTests
    {
        private readonly string _folder = NewFolder();
        private readonly RecordingTraceListener _log = new();
        private readonly List<IEmailMessage> _sent = new();

        [Fact]
        public void AddressesTestSendsSignedMailToEachAddressOrWarnsWithoutAddress()
        {
            using (var service = StartService())
            {
                // A space and a separator hold no address, so the test fails and logs a warning.
                // Two addresses separated by "; " go out as one mail.
                Assert.False(service.EmailAddressesTester.TrySendTestEmail(" ;"));
                Assert.True(service.EmailAddressesTester.TrySendTestEmail("a@example.com; b@example.com"));
            }

            // The warning text expected from the failed first call.
            var notSent = Strings.GetString_Service_Watchdog_ItemIsNotSent("", Strings.GetString_Service_Watchdog_EmailSendingTestMessageBody());
            Assert.Contains("Warning Emailing: " + notSent, File.ReadAllText(Path.Combine(_folder, "Logs", "Watchdog.log")));
            var mail = File.ReadAllText(Mails().Single());
            // Recipients appear in the To header joined by a comma and a space.
            Assert.Equal("a@example.com, b@example.com", Header(mail, "To"));
            Assert.NotEmpty(Header(mail, "Message-ID"));
            Assert.Equal(Environment.MachineName, Header(mail, "X-KSE-ServerId"));
            // The test recomputes the signature: the sender, the recipients joined by ';' without
            // spaces, the subject and X-KSE-Time, joined by newlines.
            var signed = string.Join("\n", "sender@example.com", "a@example.com;b@example.com", Header(mail, "Subject"), Header(mail, "X-KSE-Time"));
            var key = File.ReadAllBytes(Path.Combine(_folder, "Configuration", "SignatureKey"));
            // The signature is HMAC-SHA256 over that text, keyed with the SignatureKey file the
            // service keeps in its configuration folder, and written as Base64.
            Assert.Equal(Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(signed))), Header(mail, "X-KSE-Signature"));
        }

        [Fact]
        public void WebServiceTestUsesGivenAddressAndLogin()
        {
            using (var service = StartService())
            {
                bool TrySend(string address) => service.ExchangeWebServiceTester.TrySendTestEmail(address, "tester@example.com", "secret", "a@example.com");
                // A relative address is refused, while an absolute https address is sent.
                Assert.False(TrySend("EWS/Exchange.asmx"));
                Assert.True(TrySend("https://ews.example.com/EWS"));
            }

            // The mail's From is the login given to the tester, not the configured sender.
            Assert.Equal("tester@example.com", Header(File.ReadAllText(Mails().Single()), "From"));
        }

        [Fact]
        public void SendFailureIsLoggedInWordsAndRethrown()
        {
            var failure = new InvalidOperationException("mailbox is full");
            // The factory gives the wrapper a sender that always throws, so SendEmail must log the
            // failure and rethrow the same exception object.
            var sender = new ExchangeMailSenderFacadeWrapper(Logger, Strings, new EwsMessageBuilderFactory(), () => new DelegateSender(_ => throw failure));

            Assert.Same(failure, Assert.Throws<InvalidOperationException>(() => sender.SendEmail(new EmailMessage())));
            // The logged text is the Mailer_SendFailed resource formatted with the exception
            // message.
            Assert.Equal(Strings.Format("Mailer_SendFailed", "mailbox is full"), _log.Messages.Single().Message);
        }

        [Fact]
        public void FullEmailQueueIsLoggedAsErrorOncePerOverflow()
        {
            // Capacity 1: the first enqueue fits and the next two overflow, yet only one message
            // is logged.
            var queue = new LimitedQueue<Job>(1);
            new EmailingQueueOverflownEventLogger(Logger, Strings, queue);
            var job = new Job(() => { });
            for (var i = 0; i < 3; i++)
                queue.TryEnqueue(job);
            Assert.Single(_log.Messages);

            // The dequeue frees space. The next enqueue fits and the one after overflows again,
            // which logs a second error. The queue logs once per overflow, not once per refused
            // job.
            queue.Dequeue();
            queue.TryEnqueue(job);
            queue.TryEnqueue(job);
            var overflown = (EventSeverity.Error, Strings.GetString_Mailer_EmailSenderQueueIsOverflown());
            Assert.Equal(new[] { overflown, overflown }, _log.Messages.Select(message => (message.Severity, message.Message)));
        }

        [Theory]
        [InlineData(false, false, "")]
        [InlineData(true, true, "admin@example.com x@example.com y@example.com")]
        [InlineData(true, false, "admin@example.com")]
        [InlineData(false, true, "x@example.com y@example.com")]
        public void ErrorIsMailedToConfiguredRecipients(bool toAdministrator, bool toAdditional, string recipients)
        {
            WriteError(toAdministrator, toAdditional);

            // At most one mail is allowed. Recipients from all mails are sorted, so their order
            // does not matter.
            Assert.True(_sent.Count <= 1);
            Assert.Equal(recipients, string.Join(" ", _sent.SelectMany(mail => mail.ToRecipients).OrderBy(address => address)));
            Assert.All(_sent, mail => Assert.Contains("disk is full", mail.Body));
        }

        [Fact]
        public void ErrorWithNoRecipientIsLoggedAndNotMailed()
        {
            // Both sources are enabled but blank: the administrator is a space and the additional
            // list holds only separators, so no address is left.
            WriteError(true, true, " ", " ;, ");

            Assert.Empty(_sent);
            Assert.Equal(Strings.GetString_Mailer_RecepientAddressIsMissing(), _log.Messages.Single().Message);
        }

        private WatchdogService StartService()
        {
            var configuration = Directory.CreateDirectory(Path.Combine(_folder, "Configuration")).FullName;
            // The configured Login is also the sender address the signature check expects.
            File.WriteAllText(Path.Combine(configuration, "IEmailSendingSettingsSubset.xml"),
                "<IEmailSendingSettingsSubset><ExchangeWebServiceAddress>https://mail.example.com/EWS/Exchange.asmx</ExchangeWebServiceAddress>" +
                "<Login>sender@example.com</Login></IEmailSendingSettingsSubset>");
            // Constructing the service starts it; the tests dispose it before reading logs and
            // mails.
            return new WatchdogService(_folder);
        }

        private ComponentLogger<LogEventType> Logger => new("Emailing", _log);

        /// <summary>
        /// Creating the Mail folder first keeps GetFiles from throwing when no mail was written.
        /// </summary>
        private string[] Mails() => Directory.GetFiles(Directory.CreateDirectory(Path.Combine(_folder, "Mail")).FullName);

        private static string Header(string mail, string name) => mail.Split("\r\n").First(line => line.StartsWith(name + ": "))[(name.Length + 2)..];

        private void WriteError(bool toAdministrator, bool toAdditional, string administrator = "admin@example.com", string additional = "x@example.com;; ,y@example.com")
        {
            var subsets = new SubsetTypeManager();
            var notifications = subsets.CreateObject<INotificationListSubset5>();
            var errors = notifications.ErrorsNotificationsSettings;
            errors.DoSendToAdministrator = toAdministrator;
            errors.DoSendToAdditionalAddresses = toAdditional;
            errors.AdditionalAddresses = additional;
            var sending = subsets.CreateObject<IEmailSendingSettingsSubset>();
            sending.AdministratorEmailAddress = administrator;

            // The settings are set through properties, then one error message is written to the
            // listener.
            new WatchdogEmailTraceListener(new DelegateSender(_sent.Add), Logger, Strings)
            {
                EmailSendingSettingsSubset = sending,
                NotificationListSubset = notifications
            }.Write(new LogMessage(DateTime.Now, EventSeverity.Error, "Watchdog", "disk is full"));
        }

        /// <summary>
        /// All three send methods call the same delegate, so a test sees a mail whichever interface
        /// the code uses.
        /// </summary>
        private sealed class DelegateSender(Action<IEmailMessage> send) : IKseEmailSender, IAsyncEmailSender
        {
            public void SendEmail(IEmailMessage message) => send(message);

            public void SendEmail(IEmailMessageWithHeaders message) => send(message);

            public void AsyncSendEmail(IEmailMessage message) => send(message);
        }
    }
}
