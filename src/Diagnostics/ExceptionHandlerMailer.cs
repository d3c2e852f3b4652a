/*
 * Formats an exception as the body of a mail, adding the request's URL and client address when a
 * request is given, and sends it with the From, To and Subject of the mailer element. Excludes
 * hands on that element's exclude entries through IExceptionHandler.
 */
using System;
using System.Collections.Generic;
using System.Net.Configuration;
using System.Net.Mail;
using System.Text;
using System.Web;

namespace TorviVia.Diagnostics
{
    /// <summary>
    /// Sends one mail per exception through the SMTP server or pickup folder of
    /// system.net/mailSettings.
    /// </summary>
    public class ExceptionHandlerMailer : IExceptionHandler
    {
        private ExceptionHandlerMailerElement _configuration;

        public ExceptionHandlerMailer(ExceptionHandlerMailerElement configuration)
        {
            _configuration = configuration;
        }

        public IList<ExceptionHandlerExclude> Excludes
        {
            get { return _configuration.Excludes; }
        }

        public void HandleException(Exception ee, HttpRequest request)
        {
            // The body starts with the exception text, and any request details follow on their own
            // lines.
            var body = new StringBuilder(ee.ToString(Environment.NewLine));

            // With a null request, the mail holds only the exception text.
            if (request != null)
            {
                body.AppendLine();
                body.AppendLine("Url: " + request.Url);
                body.AppendLine("RemoteIP: " + request.UserHostAddress);
            }

            // MailMessage throws when From or To is null or empty, so the mailer element needs
            // both attributes. The message and the client are both disposed after Send, also when
            // Send throws.
            using (var message = new MailMessage(_configuration.From, _configuration.To, _configuration.Subject, body.ToString()))
            using (var client = new SmtpClient())
            {
                // Mono's SmtpClient takes only the network settings from the configuration.
                var settings = ConfigurationHelper.GetSection<SmtpSection>("system.net/mailSettings/smtp");
                // Only a pickup-folder setting is copied over; network delivery keeps what the
                // client read itself, and a missing section leaves the defaults.
                if (settings != null && settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    client.DeliveryMethod = settings.DeliveryMethod;
                    client.PickupDirectoryLocation = settings.SpecifiedPickupDirectory.PickupDirectoryLocation;
                }

                client.Send(message);
            }
        }
    }
}
