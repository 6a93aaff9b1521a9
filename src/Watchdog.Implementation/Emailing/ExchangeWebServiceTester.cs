/*
 * Tests an Exchange Web Services configuration by creating a new configurable sender, applying the
 * given address, login and password, and sending a test message to the given recipients.
 */
using System;
using Common.Emailing;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Mailing;
using Enterprise.Localization;

namespace Watchdog.Implementation.Emailing
{
    public sealed class ExchangeWebServiceTester : IExchangeWebServiceTester
    {
        private readonly IComponentLogger _logger;
        private readonly IResourceProvider _resourceProvider;
        private readonly Func<IConfigurableEmailSender> _createEmailSender;


        public ExchangeWebServiceTester(
            IComponentLogger logger,
            IResourceProvider resourceProvider,
            Func<IConfigurableEmailSender> createEmailSender)
        {
            _logger = logger;
            _resourceProvider = resourceProvider;
            _createEmailSender = createEmailSender;
        }


        public bool TrySendTestEmail(string webServiceAddress, string login, string password, string recipient)
        {
            // Creation and configuration happen inside the creator lambda, which the helper calls
            // within its try block, so a failure while configuring is logged and returned as false
            // just like a failed send.
            return TestEmailingHelper.TrySendTestMessage(() =>
            {
                var sender = _createEmailSender();
                sender.SetExchangeWebServiceAddress(webServiceAddress);
                sender.SetLogin(login);
                sender.SetPassword(password);

                return sender;
            }, EmailHelper.SplitRecipients(recipient), _logger, _resourceProvider);
        }
    }
}
