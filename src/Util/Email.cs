/*
 * Builds a MIME message from plain settings and sends it over an authenticated SMTP connection
 * with MailKit. Input checks run first and abort with a log entry, so nothing is sent when the
 * port is 0 or the attachment file is missing. After a successful send, the attachment may be
 * deleted and the automation callback runs. Failures while connecting, sending or deleting are
 * logged and skip the callback.
 */
using MailKit.Net.Smtp;
using MimeKit;
using Samba.Infrastructure;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Samba.Modules.Email.Util
{
    public static class Email
    {
        public static async Task SendEmailAsync(
            string emailAddress, string password, string serverAddress, int serverPort, bool useSsl,
            string recipientAddress, string cc, string bcc, string fromAddressOverride, string subject, 
            string messageBody, bool messageBodyIsHtml, string attachmentFileName, bool deleteAttachmentAfterSending,
            Action automationCommand)
        {
            // Port 0 is rejected up front instead of being passed to ConnectAsync.
            if (serverPort == 0)
            {
                ExceptionReporter.Logger.Log("Send Email Error: Port number = 0.  Send aborted.");
                return;
            }

            var message = new MimeMessage();

            if (!string.IsNullOrEmpty(fromAddressOverride))
            {
                message.From.Add(MailboxAddress.Parse(fromAddressOverride));
            }
            else {
                message.From.Add(MailboxAddress.Parse(emailAddress));
            }
            message.To.Add(MailboxAddress.Parse(recipientAddress));

            if (!string.IsNullOrEmpty(cc))
            {
                foreach (var recipient in cc.Replace(" ", "").Split(','))
                {
                    message.Cc.Add(MailboxAddress.Parse(recipient));
                }
            }

            if (!string.IsNullOrEmpty(bcc))
            {
                foreach (var recipient in bcc.Replace(" ","").Split(','))
                {
                    message.Bcc.Add(MailboxAddress.Parse(recipient));
                }
            }

            message.Subject = subject;

            var bodyBuilder = new BodyBuilder();

            // Only one body part is set, HTML or plain text, depending on the flag.
            if (messageBodyIsHtml)
                bodyBuilder.HtmlBody = messageBody;
            else
                bodyBuilder.TextBody = messageBody;

            if (!string.IsNullOrEmpty(attachmentFileName))
            {
                if (File.Exists(attachmentFileName))
                {
                    bodyBuilder.Attachments.Add(attachmentFileName);
                }
                else
                {
                    ExceptionReporter.Logger.Log($"Send Email Error: File {attachmentFileName} not found.  Unable to attach file to email.  Send aborted.");
                    // Returns before connecting, so the email is not sent and the callback does
                    // not run.
                    return;
                }
            }

            message.Body = bodyBuilder.ToMessageBody();

            // Exceptions from address parsing above fall outside this try, so they fault the
            // returned task instead of being logged here.
            try
            {
                using (var client = new SmtpClient())
                {
                    await client.ConnectAsync(serverAddress, serverPort, useSsl);
                    await client.AuthenticateAsync(emailAddress, password);
                    await client.SendAsync(message);
                    await client.DisconnectAsync(true);
                }

                // Deletion happens only after SendAsync has completed, so a failed send leaves the
                // file in place.
                if (deleteAttachmentAfterSending && !string.IsNullOrEmpty(attachmentFileName))
                {
                    //Delete the attachment file after sending
                    File.Delete(attachmentFileName);
                }

                // Reached only when connecting, sending and any deletion succeeded.
                automationCommand?.Invoke();
            }
            catch (Exception ex)
            {
                ExceptionReporter.Logger.Log(ex);
            }
        }
    }
}
