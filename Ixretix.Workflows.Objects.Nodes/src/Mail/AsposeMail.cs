using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;

namespace Ixretix.Mail
{
    /// <summary>
    /// Sends mail through an SMTP server with System.Net.Mail.
    /// </summary>
    public class AsposeMail
    {
        /// <summary>
        /// Sends Message through the server in Setup, the body as HTML when IsHtml. Returns 0
        /// once the server has taken it, or the server's SMTP status code when it refuses.
        /// </summary>
        public int SendMail(AsposeMailSetup Setup, AsposeMailMessage Message, bool IsHtml)
        {
            MailMessage mail = Message.Message;
            mail.From = new MailAddress(Message.SenderAddress, Message.SenderDisplay);
            mail.Subject = Message.Subject;
            mail.Body = Message.MessageBody;
            mail.IsBodyHtml = IsHtml;
            AddAddresses(mail.To, Message.RecipientList);
            AddAddresses(mail.CC, Message.RecipientCCList);
            using (SmtpClient client = new SmtpClient(Setup.MailHost, Setup.Port))
            {
                if (Setup.User != null)
                    client.Credentials = new NetworkCredential(Setup.User, Setup.Password);
                try
                {
                    client.Send(mail);
                }
                catch (SmtpException ex)
                {
                    return (int)ex.StatusCode;
                }
            }
            return 0;
        }

        private static void AddAddresses(MailAddressCollection target, List<string> entries)
        {
            foreach (string entry in entries)
                foreach (string address in entry.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (address.Trim().Length > 0)
                        target.Add(address.Trim());
        }
    }
}
