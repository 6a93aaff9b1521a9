/*
 * Exposes Exchange Web Services connection settings and sending as one configurable sender. The
 * setters write into a shared message builder factory. Every send asks the factory delegate for a
 * fresh IKseEmailSender and runs the call through a wrapper that logs a localized description of
 * any failure and then rethrows it.
 */
using System;
using Common.Emailing;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Mailing;
using Enterprise.Localization;
using ExchangeWebServicesMailSender;

namespace Watchdog.Implementation.Emailing
{
    public sealed class ExchangeMailSenderFacadeWrapper : IConfigurableEmailSender
    {
        private readonly EwsMessageBuilderFactory _ewsMessageBuilderFactory;
        /// <summary>
        /// Invoked once per SendEmail call; the resulting sender is not kept.
        /// </summary>
        private readonly Func<IKseEmailSender> _createSender;
        private readonly IComponentLogger<LogEventType> _logger;
        private readonly ExchangeMailSendErrorDescriber _mailSendErrorDescriber;


        public ExchangeMailSenderFacadeWrapper(
            IComponentLogger<LogEventType> logger,
            IResourceProvider resourceProvider,
            EwsMessageBuilderFactory ewsMessageBuilderFactory, 
            Func<IKseEmailSender> createSender)
        {
            _logger = logger;
            _ewsMessageBuilderFactory = ewsMessageBuilderFactory;
            _createSender = createSender;
            _mailSendErrorDescriber = new ExchangeMailSendErrorDescriber(resourceProvider);
        }



        /// <summary>
        /// The address, login and password setters only store values on the builder factory;
        /// nothing is sent or checked here.
        /// </summary>
        public void SetExchangeWebServiceAddress(string address)
        {
            _ewsMessageBuilderFactory.ExchangeWebServiceAddress = address;
        }


        public void SetLogin(string login)
        {
            _ewsMessageBuilderFactory.Login = login;
        }


        public void SetPassword(string password)
        {
            _ewsMessageBuilderFactory.Password = password;
        }


        public void SendEmail(IEmailMessage message)
        {
            ExecuteUsingSendExceptionProcessing(() => _createSender().SendEmail(message));
        }


        public void SendEmail(IEmailMessageWithHeaders message)
        {
            ExecuteUsingSendExceptionProcessing(() => _createSender().SendEmail(message));
        }



        private void ExecuteUsingSendExceptionProcessing(Action sendAction)
        {
            try
            {
                sendAction();
            }
            catch (Exception exception)
            {
                // The failure is logged as a handled error or warning and then rethrown with its
                // original stack trace, so callers still see the exception.
                _logger.Write(_mailSendErrorDescriber.GetExceptionDescription(exception), LogEventType.HandledErrorOrWarning);
                throw;
            }
        }
    }
}
