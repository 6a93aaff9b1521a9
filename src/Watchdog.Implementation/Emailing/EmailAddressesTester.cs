/*
 * Sends a test email through the injected sender to the addresses in a recipient string and
 * reports success as a bool.
 */
using Common.Emailing;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Mailing;

namespace Watchdog.Implementation.Emailing
{
    public sealed class EmailAddressesTester : IEmailAddressesTester
    {
        private readonly IEmailSender _emailSender;
        private readonly IComponentLogger _logger;
        private readonly IResourceProvider _resourceProvider;


        public EmailAddressesTester(IEmailSender emailSender, IComponentLogger logger, IResourceProvider resourceProvider)
        {
            _emailSender = emailSender;
            _logger = logger;
            _resourceProvider = resourceProvider;
        }


        /// <summary>
        /// The string is split into separate addresses, and the helper logs the outcome and turns
        /// any exception into false instead of letting it escape.
        /// </summary>
        public bool TrySendTestEmail(string toRecipients)
        {
            return TestEmailingHelper.TrySendTestMessage(
                () => _emailSender, 
                EmailHelper.SplitRecipients(toRecipients), 
                _logger,
                _resourceProvider);
        }
    }
}
