using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Ixretix.Mail;

namespace Ixretix.Imaging.eDoc
{
    /// <summary>
    /// E-mail files (.msg, .eml) to PDF: a block of headers (from, to, cc, sent, subject,
    /// attachment names) above the message text, laid out by LibreOffice.
    /// </summary>
    public class MailDoc : OfficeDoc
    {
        /// <summary>
        /// Format of the message: Outlook (.msg) or internet (.eml). Each has two names; MailFile
        /// tells the formats apart by the file's extension.
        /// </summary>
        public enum MessageType
        {
            outlook,
            smttp,
            Outlook = outlook,
            Internet = smttp
        }

        /// <summary>
        /// Writes the message Source as the PDF Target. With Attachments, every attachment
        /// follows as further pages: a PDF as it is, anything else converted by LibreOffice.
        /// False, with ErrorInfo set, on failure, also when an attachment cannot be converted.
        /// </summary>
        public bool SaveAllAsPdf(string Source, string Target, MessageType Type, bool Attachments = false)
        {
            string work = Path.Combine(Path.GetTempPath(), "maildoc_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                MailFile mail = new MailFile(Source);
                StringBuilder html = new StringBuilder("<html><head><meta charset=\"utf-8\"></head><body><table>");
                Row(html, "From", mail.Sender == mail.SenderAsEmailAddress ? mail.Sender : mail.Sender + " <" + mail.SenderAsEmailAddress + ">");
                Row(html, "To", mail.Recipients);
                Row(html, "Cc", mail.CcRecipients);
                Row(html, "Sent", mail.Date.ToString());
                Row(html, "Subject", mail.Subject);
                Row(html, "Attachments", mail.Attachments);
                html.Append("</table><hr>").Append(mail.BodyHtml ?? "<pre>" + WebUtility.HtmlEncode(mail.BodyText) + "</pre>").Append("</body></html>");
                File.WriteAllText(Path.Combine(work, "mail.html"), html.ToString(), Encoding.UTF8);
                List<string> pdfs = new List<string> { Path.Combine(work, "mail.pdf") };
                Office.Convert(Path.Combine(work, "mail.html"), pdfs[0], "pdf:writer_web_pdf_Export");

                string[] names = Attachments && mail.Attachments.Length > 0 ? mail.Attachments.Split(';') : new string[0];
                for (int i = 0; i < names.Length; i++)
                {
                    // The position keeps attachments with the same name apart.
                    string file = Path.Combine(work, i + "_" + string.Concat(names[i].Split(Path.GetInvalidFileNameChars())));
                    mail.GetAttachmentById(i, file);
                    if (Path.GetExtension(file).ToUpper() != ".PDF")
                    {
                        Office.Convert(file, Path.ChangeExtension(file, ".pdf"));
                        file = Path.ChangeExtension(file, ".pdf");
                    }
                    pdfs.Add(file);
                }

                PdfDoc merger = new PdfDoc();
                if (merger.MergeFiles(pdfs, Target) != 0)
                    throw new InvalidOperationException(merger.ErrorDetail);
                return true;
            }
            catch (Exception ex)
            {
                ErrorInfo = ex.Message;
                return false;
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }

        private static void Row(StringBuilder html, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
                html.Append("<tr><td><b>").Append(name).Append(":</b></td><td>").Append(WebUtility.HtmlEncode(value)).Append("</td></tr>");
        }
    }
}
