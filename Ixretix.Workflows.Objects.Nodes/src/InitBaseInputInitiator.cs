/*
 * Prepares an incoming process's document before the rest of the workflow runs. Execute takes the
 * file path from the first file page, or from the File property when there are no pages, and
 * rejects empty files. ConvertDocument can turn Word, Excel, PowerPoint or mail files into PDF and
 * delete the source. Execute then counts pages for PDF and TIFF results and writes the new path
 * back. After that it refreshes the file-related system fields, validates the fields and passes
 * control to the base Execute. Conversion or page-count failures are logged, set the status to
 * Error and return an empty string instead of throwing.
 */
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixretix.Capture.Objects;
using System.IO;
using System.Net.Sockets;
using Ixretix.Imaging.eDoc;
using Ixretix.Mail;
using Ixretix.Workflows.Objects.Properties;
using GdPicture12;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitBaseInputInitiator : BaseInputInitiator
    {
        private string DocFilePath;
        private string OutputPath;
        private GdPictureImaging oGdPictureImaging;

        public InitBaseInputInitiator(string Key) : base(Key)
        {

        }

        public override string Execute(ref ProcessContainer Processor)
        {
            Processor.Process.Status = ProcessStatus.InProgress;


            // The first file page wins over the File property. When there are no pages, the File
            // property must exist or Find returns null and the lambda's caller fails.
            string filePath = Processor.Process.FilePages.Count > 0 ? Processor.Process.FilePages.First().Path : Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value;
            string fileType = Path.GetExtension(filePath);

            FileInfo fi = new FileInfo(filePath);
            // This check sits outside the try, so the exception reaches the caller instead of
            // being logged below. A missing file also throws here, because FileInfo.Length raises
            // FileNotFoundException.
            if (fi != null && fi.Length <= 0) //Detect empty files
            {
                throw new Exception("Unable to process document. File is empty.");
            }

            try
            {
                filePath = ConvertDocument(fileType, filePath, Processor);
                // The extension is read again because conversion may have replaced the file with a
                // PDF. Comparisons are upper-cased, so ".Pdf" and ".tif" both match. Any other
                // type leaves PageCount unchanged.
                fileType = Path.GetExtension(filePath);
                if (fileType.ToUpper() == ".PDF")
                    Processor.Process.PageCount = new Ixretix.Imaging.ATK.PdfDoc().GetPageCount(filePath);
                else if (fileType.ToUpper() == ".TIFF" | fileType.ToUpper() == ".TIF")
                    Processor.Process.PageCount = new Ixretix.Imaging.ATK.TiffDoc().GetTiffPageCount(filePath);
                
                // The converted path goes back to the File property when that property holds a
                // value, otherwise to the first file page. When pages exist and the property is
                // also set, the page path was read but the property is the one updated.
                if (!string.IsNullOrEmpty(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value))
                    Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = filePath;
                else
                    Processor.Process.FilePages.First().Path = filePath;
            }
            catch (Exception ex)
            {
                // The audit entry is written before the status changes, so it still records
                // InProgress.
                this.OnLogHistory(new AuditArgs(Title, Category, ex.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", false));
                Processor.Process.Status = ProcessStatus.Error;
                return "";
            }

            // The flags are OR-combined, so one call refreshes all five fields.
            SystemFields.SystemFieldTypes systemFieldTypes = SystemFields.SystemFieldTypes.BatchName | SystemFields.SystemFieldTypes.PageCount | SystemFields.SystemFieldTypes.FileName | SystemFields.SystemFieldTypes.FileExtension | SystemFields.SystemFieldTypes.FilePath;

            SystemFields.UpdateSystemFields(Processor, systemFieldTypes);

            // InvalidFields returns a description of failing fields. It only aborts execution when
            // DataTypeValidation is on.
            string detail = FieldLogic.InvalidFields(Processor.ServiceName, Processor.Process, Processor.UID, this, true);
            if (!string.IsNullOrEmpty(detail) & this.DataTypeValidation)
                throw new Exception(detail);

            return base.Execute(ref Processor);
        }

        /// <summary>
        /// Applies at most one conversion, picked by the first enabled flag whose format list
        /// contains the upper-cased extension. It returns the new PDF path, or the untouched input
        /// path when no branch applies.
        /// </summary>
        private string ConvertDocument(string fileType, string itemPath, ProcessContainer Processor, bool AcceptOther = false)
        {
            SupportedImageTypes supportedTypes = new SupportedImageTypes();

            if (this.ConvertWordToPDF && supportedTypes.SupportedWordFormats.Contains(fileType.ToUpper()))
            {
                WordDoc conversionObj = new WordDoc();
                string newFilePath = DocumentLogic.ChangeExtensionToPDF(itemPath);

                if (!(conversionObj.SaveAllAsPdf(itemPath, newFilePath)))
                    throw new Exception("Word Conversion Error: " + conversionObj.ErrorInfo);

                // The source is removed only after SaveAllAsPdf succeeds, since a failure throws
                // first.
                File.Delete(itemPath);

                itemPath = newFilePath;
                fileType = ".pdf";
            }
            else if (this.ConvertExcelToPDF && supportedTypes.SupportedExcelFormats.Contains(fileType.ToUpper()))
            {
                ExcelDoc conversionObj = new ExcelDoc();
                string newFilePath = DocumentLogic.ChangeExtensionToPDF(itemPath);

                if (!(conversionObj.SaveAllAsPdf(itemPath, newFilePath)))
                    throw new Exception("Excel Conversion Error: " + conversionObj.ErrorInfo);

                File.Delete(itemPath);

                itemPath = newFilePath;
                fileType = ".pdf";
            }
            else if (this.ConvertPowerPointToPDF && (supportedTypes.SupportedPowerPointFormats.Contains(fileType.ToUpper()) || supportedTypes.SupportedPowerPointFormatsEx.Contains(fileType.ToUpper())))
            {
                PowerPointDoc conversionObj = new PowerPointDoc();
                string newFilePath = DocumentLogic.ChangeExtensionToPDF(itemPath);

                // The slide type passed to the converter follows the extension: PowerPoint for
                // .PPT and PowerPointOpenXml for .PPTX.
                if (fileType.ToUpper() == ".PPT")
                {
                    if (!(conversionObj.SaveAllAsPdf(itemPath, newFilePath, PowerPointDoc.SlideType.PowerPoint)))
                        throw new Exception("PPT Conversion Error: " + conversionObj.ErrorInfo);
                }

                if (fileType.ToUpper() == ".PPTX")
                {
                    if (!(conversionObj.SaveAllAsPdf(itemPath, newFilePath, PowerPointDoc.SlideType.PowerPointOpenXml)))
                        throw new Exception("PPTX Conversion Error: " + conversionObj.ErrorInfo);
                }

                File.Delete(itemPath);

                itemPath = newFilePath;
                fileType = ".pdf";
            }
            else if (this.ConvertEmailToPDF && (supportedTypes.SupportedEmailFormats.Contains(fileType.ToUpper()) || supportedTypes.SupportedEmailFormatsEml.Contains(fileType.ToUpper())))
            {
                MailDoc conversionObj = new MailDoc();
                string newFilePath = DocumentLogic.ChangeExtensionToPDF(itemPath);
                MailFile emailProcessOut = new MailFile(itemPath);

                if (fileType.ToUpper() == ".MSG")
                {
                    if (!(conversionObj.SaveAllAsPdf(itemPath, newFilePath, MailDoc.MessageType.Outlook, true)))
                        throw new Exception("MSG Conversion Error: " + conversionObj.ErrorInfo);
                }

                if (fileType.ToUpper() == ".EML")
                {
                    if (!(conversionObj.SaveAllAsPdf(itemPath, newFilePath, MailDoc.MessageType.Internet, true)))
                        throw new Exception("EML Conversion Error: " + conversionObj.ErrorInfo);
                }

                File.Delete(itemPath);

                itemPath = newFilePath;
                fileType = ".pdf";
            }

            return itemPath;
        }

        /// <summary>
        /// Copies the given pages of DocFilePath into a new file under OutputPath and returns that
        /// file's path. OutputPath is joined by plain concatenation, so it needs a trailing
        /// separator.
        /// </summary>
        private string WriteToPdf(int[] PagesToSplit)
        {
            Ixretix.Imaging.PdfDoc attempt = new Ixretix.Imaging.PdfDoc();

            string fileName = Path.GetFileNameWithoutExtension(this.DocFilePath);
            string ext = Path.GetExtension(this.DocFilePath);

            int fileNameIndex = 1;
            // The counter is padded to four digits. For example, 1 becomes "_0001" and 12345 stays
            // "_12345".
            string fileNameSufix = "_" + fileNameIndex.ToString().PadLeft(4, '0');
            // This probes for a free name. If OutputPath holds "scan_0001.pdf", the loop moves on
            // and tries "scan_0002.pdf".
            while (File.Exists(this.OutputPath + fileName + fileNameSufix + ext))
            {
                fileNameIndex += 1;
                fileNameSufix = "_" + fileNameIndex.ToString().PadLeft(4, '0');
            }

            fileName = this.OutputPath + fileName + fileNameSufix + ext;

            attempt.CopyPages(DocFilePath, PagesToSplit, fileName);

            return fileName;
        }
    }
}
