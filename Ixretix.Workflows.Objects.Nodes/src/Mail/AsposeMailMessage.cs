using System.Collections.Generic;
using System.Net.Mail;

namespace Ixretix.Mail
{
    /// <summary>
    /// A message to send with AsposeMail. Entries of the recipient lists may each hold several
    /// addresses separated by ";" or ",". Attached files stay open until dispose().
    /// </summary>
    public class AsposeMailMessage
    {
        internal readonly MailMessage Message = new MailMessage();

        public string Subject { get; set; }
        public string MessageBody { get; set; }
        public string SenderAddress { get; set; }
        public string SenderDisplay { get; set; }
        public List<string> RecipientList { get; } = new List<string>();
        public List<string> RecipientCCList { get; } = new List<string>();

        /// <summary>
        /// Attaches the file at the path.
        /// </summary>
        public void AddAttachments(string FilePath)
        {
            Message.Attachments.Add(new Attachment(FilePath));
        }

        /// <summary>
        /// Closes the attached files.
        /// </summary>
        public void dispose()
        {
            Message.Dispose();
        }
    }
}
