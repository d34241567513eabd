/*
 * Hands a process's property values to an external assembly's RunCallAssembly method and stores
 * what it returns. Execute first checks the CAN feature license for processes that are not
 * PostCapture. It then loads the assembly at ServerPath. For each type exposing RunCallAssembly,
 * it builds an ID-to-value dictionary, adding archive identifiers for PostCapture or merging file
 * pages when MergeDocuments is set. It then invokes the method, normalises returned dates and
 * decimals by each field's format, and copies the values back. Errors set the status to Error and
 * are rethrown. On success, fields are validated and the base Execute runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects.Properties;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Imaging.ATK;
using System.Configuration;
using System.Reflection;
using Ixretix.Capture.Objects;
using Ixretix.CaptureConnector;
using System.IO;
using Ixretix.Objects;
using Ixretix.Validation;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitCallAssembly : CallAssembly
    {
        public InitCallAssembly(string Key) : base(Key)
        {

        }

        public override string Execute(ref ProcessContainer Processor)
        {
            // This flag is true only when MergePages actually replaced the File path, so only a
            // file produced by the merge is deleted afterwards.
            bool FileResultIsFromMerge = false;

            try
            {
                // PostCapture processes skip the license check. Every other type needs the "CAN"
                // feature through a CaptureApi built from the "CaptureApi" app setting.
                if (Processor.Process.ProcessType != ProcessType.PostCapture && !new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID, false).Requests.Licenses.CheckFeaturesLicense("CAN"))
                {
                    Processor.Process.Status = ProcessStatus.Error;
                    this.OnLogHistory(new AuditArgs(Title, Category, "Engine is not Licensed for Call Assembly", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", false));
                    return "";
                }

                // An empty ServerPath skips the call entirely and goes straight to validation.
                if (!string.IsNullOrEmpty(this.ServerPath))
                {
                    // Assembly.LoadFile needs an absolute path.
                    Assembly asm = Assembly.LoadFile(ServerPath);

                    Type[] types = asm.GetTypes();

                    foreach (Type type in types)
                    {
                        // GetMethod by name sees public methods only and throws
                        // AmbiguousMatchException when the name is overloaded.
                        MethodInfo method = type.GetMethod("RunCallAssembly");
                        if (method != null)
                        {
                            // Dictionary.Add throws if two properties share an ID, or if a
                            // property ID duplicates a key added above.
                            Dictionary<string, string> propertyCollection = new Dictionary<string, string>();

                            if (Processor.Process.ProcessType == ProcessType.PostCapture)
                            {
                                propertyCollection.Add("DATABASEID", Processor.Process.SSDocument.SSDBID.ToString());
                                propertyCollection.Add("ARCHIVEID", Processor.Process.SSDocument.SSArchiveID.ToString());
                                propertyCollection.Add("DOCUMENTID", Processor.Process.SSDocument.SSDocumentID.ToString());
                            }
                            else
                            {
                                // Merging happens only when file pages exist and MergeDocuments is
                                // enabled.
                                if(Processor.Process.FilePages.Count > 0 && MergeDocuments)
                                {
                                    string fileBeforeMerge = Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value;
                                    MergePages(ref Processor);
                                    // Mixed PDF/TIFF page sets leave the File property unchanged,
                                    // so the flag stays false.
                                    FileResultIsFromMerge = fileBeforeMerge != Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value;
                                }
                            }

                            for (int i = 0; i < Processor.Process.Properties.Count; i++)
                            {
                                // Keys are the property ID as a decimal string. For example, ID 12
                                // becomes "12".
                                propertyCollection.Add(Processor.Process.Properties[i].ID.ToString(), Processor.Process.Properties[i].Value);
                            }

                            string fullname = type.FullName;

                            // The next call expects a public instance method taking the
                            // dictionary. Its return value must be a Dictionary<string, string>,
                            // or the cast throws.
                            object instance = asm.CreateInstance(fullname);

                            // Invoke method and input arguments
                            Dictionary<string, string> result = (Dictionary<string, string>)type.InvokeMember("RunCallAssembly", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, instance, new object[] { propertyCollection });

                            // Only properties whose ID appears in the result are updated. Extra
                            // result keys are ignored.
                            foreach (Property key in Processor.Process.Properties)
                            {
                                if (!result.ContainsKey(key.ID.ToString()))
                                    continue;

                                // Format Dates to ISO
                                CaptureApi captureApi = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID, false);
                                // The field definition supplies the format used to interpret the
                                // returned date or decimal text.
                                AdminField field = FieldLogic.GetField(key, captureApi);

                                if (key.Type == PropertyType.Dates)
                                {
                                    // A date that validates under the field format is stored in
                                    // ISO form. Invalid text is kept as returned.
                                    Dates.DateValidation dv = Dates.Validate(result[key.ID.ToString()], field.Format, true);
                                    if (dv.Valid)
                                        result[key.ID.ToString()] = dv.Iso;
                                }
                                // Format Decimals to best possible-manner -> DDD.dd
                                else if (key.Type == PropertyType.Decimal)
                                {
                                    Decimals.DecimalValidation dv;

                                    // A decimal that parses is stored in its unmasked form.
                                    // Otherwise the raw string is kept.
                                    if (Decimals.TryParseDecimal(result[key.ID.ToString()], field.Format, out dv, false))
                                        result[key.ID.ToString()] = dv.Unmasked;
                                }

                                // Since we're at it, we should clear the coordinates too
                                FieldLogic.ClearCoordinates(key, false);

                                // Returned values are treated as certain, so confidence is set to
                                // 100 after the coordinates are cleared.
                                key.Value = result[key.ID.ToString()];
                                key.Confidence = 100;
                            }

                            if (Processor.Process.ProcessType != ProcessType.PostCapture)
                            {
                                // After the mime type is refreshed, a file that exists and came
                                // from this node's merge is deleted. The File property keeps that
                                // path.
                                SystemFields.UpdateSystemFields(Processor, SystemFields.SystemFieldTypes.FileMimeType);

                                //Delete merged file after node execution
                                if (File.Exists(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value) && this.MergeDocuments && FileResultIsFromMerge)
                                    File.Delete(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace while the process is left in Error.
                Processor.Process.Status = ProcessStatus.Error;
                throw;
            }
            string detail = FieldLogic.InvalidFields(Processor.ServiceName, Processor.Process, Processor.UID, this, true);
            if (!string.IsNullOrEmpty(detail) & this.DataTypeValidation)
                throw new Exception(detail);
            return base.Execute(ref Processor);
        }

        /// <summary>
        /// Orders the file pages by Index and merges them into a GUID-named file in the first
        /// page's directory. The File property points at the result with confidence 100. Pages that
        /// are all PDF produce a PDF and pages that are all TIF/TIFF produce a TIF. Mixed pages
        /// merge nothing.
        /// </summary>
        private void MergePages(ref ProcessContainer Processor)
        {
            Merge mergeTool = new Merge();

            List<string> filesToMerge = Processor.Process.FilePages.OrderBy(o => o.Index).Select(o => o.Path).ToList();

            string resultFileName = Guid.NewGuid().ToString();

            this.OnLogHistory(new AuditArgs(Title, Category, "Page merge: " + resultFileName, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", false));

            // The suffix test ignores case, so "A.PDF" counts as PDF.
            if (filesToMerge.All(p => p.EndsWith("pdf", StringComparison.CurrentCultureIgnoreCase)))
            {
                // For example, a first page at C:\work\p1.pdf with GUID g gives C:\work\g.pdf.
                resultFileName = Path.GetDirectoryName(filesToMerge[0]) + "\\" + Path.GetFileNameWithoutExtension(resultFileName) + ".pdf";
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = resultFileName;
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 100;

                mergeTool.ImageEncoder = Encoders.PDF;

                if (!mergeTool.MergeAsPdfs(filesToMerge, resultFileName))
                    throw new Exception(mergeTool.ErrorMessage);
            }
            else if(filesToMerge.All(p => p.EndsWith("tif", StringComparison.CurrentCultureIgnoreCase) || p.EndsWith("tiff", StringComparison.CurrentCultureIgnoreCase)))
            {
                resultFileName = Path.GetDirectoryName(filesToMerge[0]) + "\\" + Path.GetFileNameWithoutExtension(resultFileName) + ".tif";
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = resultFileName;
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 100;

                mergeTool.ImageEncoder = Encoders.TIFF;

                // A failed TIFF merge is retried once with the same encoder before the error is
                // thrown.
                if (!mergeTool.MergeImages(filesToMerge, resultFileName))
                {
                    mergeTool.ImageEncoder = Encoders.TIFF;
                    if(!mergeTool.MergeImages(filesToMerge, resultFileName))
                        throw new Exception(mergeTool.ErrorMessage);
                }
            }
        }
    }
}
