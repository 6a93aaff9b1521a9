using Common.Emailing;

namespace Watchdog.Implementation.Emailing
{
    // task: Represents the IEmailSender and IKseEmailSender with additional stuff for configuring.
    public interface IConfigurableEmailSender : IKseEmailSender
    {
        // task: Sets the Exchange Web Service adress for products, which are using
        // EWS for sending emails.
        void SetExchangeWebServiceAddress(string address);

        // task: Sets login for the email sender.
        void SetLogin(string login);

        // task: Sets password for the email sender.
        void SetPassword(string password);
    }
}
