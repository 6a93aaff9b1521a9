using Common.Emailing;

namespace Watchdog.Implementation.Emailing
{
    // Represents the IEmailSender and IKseEmailSender with additional stuff for configuring.
    public interface IConfigurableEmailSender : IKseEmailSender
    {
        // Sets the Exchange Web Service adress for products, which are using
        // EWS for sending emails.
        void SetExchangeWebServiceAddress(string address);

        // Sets login for the email sender.
        void SetLogin(string login);

        // Sets password for the email sender.
        void SetPassword(string password);
    }
}
