using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsgReader.Mime;
using MsgReader.Outlook;

namespace Ixretix.Mail
{
    /// <summary>
    /// The headers, recipients and attachments of an e-mail file, read with MsgReader: Outlook
    /// .msg, any other extension as an internet message (.eml). Lists of addresses and of
    /// attachment names are joined with ";".
    /// </summary>
    public class MailFile
    {
        private readonly List<KeyValuePair<string, byte[]>> attachments = new List<KeyValuePair<string, byte[]>>();
        private readonly List<KeyValuePair<string, byte[]>> inlineAttachments = new List<KeyValuePair<string, byte[]>>();

        /// <summary>
        /// Reads the file at once; it is not held open.
        /// </summary>
        public MailFile(string path)
        {
            if (Path.GetExtension(path).ToUpper() == ".MSG")
            {
                using (Storage.Message msg = new Storage.Message(path))
                {
                    Recipients = Join(msg.Recipients.Where(r => r.Type == RecipientType.To).Select(r => r.Email));
                    CcRecipients = Join(msg.Recipients.Where(r => r.Type == RecipientType.Cc).Select(r => r.Email));
                    Sender = string.IsNullOrEmpty(msg.Sender?.DisplayName) ? msg.Sender?.Email : msg.Sender.DisplayName;
                    SenderAsEmailAddress = msg.Sender?.Email;
                    Subject = msg.Subject;
                    Date = msg.SentOn?.DateTime ?? DateTime.MinValue;
                    Priority = (msg.Importance ?? MessageImportance.Normal).ToString();
                    BodyHtml = msg.BodyHtml;
                    BodyText = msg.BodyText;
                    foreach (Storage.Attachment part in msg.Attachments.OfType<Storage.Attachment>())
                    {
                        (part.IsInline ? inlineAttachments : attachments).Add(new KeyValuePair<string, byte[]>(part.FileName, part.Data));
                    }
                }
            }
            else
            {
                Message eml = Message.Load(new FileInfo(path));
                Recipients = Join(eml.Headers.To.Select(a => a.Address));
                CcRecipients = Join(eml.Headers.Cc.Select(a => a.Address));
                Sender = string.IsNullOrEmpty(eml.Headers.From?.DisplayName) ? eml.Headers.From?.Address : eml.Headers.From.DisplayName;
                SenderAsEmailAddress = eml.Headers.From?.Address;
                Subject = eml.Headers.Subject;
                Date = eml.Headers.DateSent.LocalDateTime;
                Priority = eml.Headers.Importance.ToString();
                BodyHtml = eml.HtmlBody?.GetBodyAsText();
                BodyText = eml.TextBody?.GetBodyAsText();
                foreach (MessagePart part in eml.Attachments ?? Enumerable.Empty<MessagePart>())
                {
                    (part.IsInline ? inlineAttachments : attachments).Add(new KeyValuePair<string, byte[]>(part.FileName, part.Body));
                }
            }
            Attachments = Join(attachments.Select(a => a.Key));
        }

        /// <summary>
        /// Addresses of the To recipients.
        /// </summary>
        public string Recipients { get; private set; }

        /// <summary>
        /// Addresses of the Cc recipients.
        /// </summary>
        public string CcRecipients { get; private set; }

        /// <summary>
        /// Display name of the sender, or the address when there is none.
        /// </summary>
        public string Sender { get; private set; }

        /// <summary>
        /// Address of the sender.
        /// </summary>
        public string SenderAsEmailAddress { get; private set; }

        public string Subject { get; private set; }

        /// <summary>
        /// When the message was sent, in local time.
        /// </summary>
        public DateTime Date { get; private set; }

        /// <summary>
        /// Low, Normal or High.
        /// </summary>
        public string Priority { get; private set; }

        /// <summary>
        /// File names of the attachments, in the order GetAttachmentById counts them.
        /// </summary>
        public string Attachments { get; private set; }

        /// <summary>
        /// The message text as HTML, or null when it has none.
        /// </summary>
        public string BodyHtml { get; private set; }

        /// <summary>
        /// The message text as plain text, or null when it has none.
        /// </summary>
        public string BodyText { get; private set; }

        /// <summary>
        /// Counts the inline parts (images in the body) as attachments too, after the others.
        /// </summary>
        public void GenerateInlineAttachments()
        {
            attachments.AddRange(inlineAttachments);
            inlineAttachments.Clear();
            Attachments = Join(attachments.Select(a => a.Key));
        }

        /// <summary>
        /// Writes the attachment at the given position (from 0) to the file; false when there is
        /// no such attachment.
        /// </summary>
        public bool GetAttachmentById(int id, string path)
        {
            if (id < 0 || id >= attachments.Count)
            {
                return false;
            }
            File.WriteAllBytes(path, attachments[id].Value);
            return true;
        }

        private static string Join(IEnumerable<string> values)
        {
            return string.Join(";", values);
        }
    }
}
