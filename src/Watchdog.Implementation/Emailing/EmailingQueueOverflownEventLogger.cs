/*
 * Writes an error log entry whenever the outgoing email queue reports overflow, by subscribing to
 * the queue's Overflown event at construction.
 */
using ExchangeWebServicesMailSender;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Threading;

namespace Watchdog.Implementation.Emailing
{
    public sealed class EmailingQueueOverflownEventLogger
    {
        private readonly IComponentLogger<LogEventType> _componentLogger;


        private readonly string _message;


        public EmailingQueueOverflownEventLogger(
            IComponentLogger<LogEventType> componentLogger,
            IResourceProvider resourceProvider,
            LimitedQueue<Job> emailsToBeSent)
        {
            _componentLogger = componentLogger;
            // The localized text is fetched once here and reused for every overflow.
            _message = resourceProvider.GetString_Mailer_EmailSenderQueueIsOverflown();


            emailsToBeSent.Overflown += LogEmailingQueueOverflown;
        }


        private void LogEmailingQueueOverflown()
        {
            // Each overflow notification produces one Error entry.
            _componentLogger.Write(_message, LogEventType.Error);
        }
    }
}
