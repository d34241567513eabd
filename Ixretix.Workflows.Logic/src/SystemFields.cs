/*
 * Fills workflow properties bound to system fields: page count, indexing identity, date entered,
 * last modified and file type. UpdateSystemFields opens a capture API connection, using the
 * process's username and password for global-action processes and otherwise the service name,
 * thread token and UID. It then fetches each non-table property's field definition. A property is
 * updated only when that definition names a system field whose flag is in the requested types.
 * UpdateSystemField then writes the value and, in most cases, sets confidence to 100.
 */
using Ixretix.Objects;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Properties;
using System;
using System.IO;
using System.Configuration;
using System.Linq;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.CaptureConnector;

namespace Ixretix.Workflows.Logic
{
    public class SystemFields
    {
        /// <summary>
        /// The five base flags combine into all = 31; for example FilePath = pageCount | fileType =
        /// 17. Enum.TryParse is case-sensitive, so "pageCount" and "PageCount" parse as different
        /// names with the same value.
        /// </summary>
        [Flags]
        public enum SystemFieldTypes
        {
            pageCount = 1,
            indexedBy = 2,
            dateEntered = 4,
            lastModified = 8,
            fileType = 16,
            all = 31,
            // The names the nodes pass, each selecting the fields its step changes.
            PageCount = pageCount,
            ClearPage = pageCount,
            FileExtension = fileType,
            FileMimeType = fileType,
            FileName = fileType,
            FilePath = pageCount | fileType,
            FilesAndPath = pageCount | fileType,
            CleanUp = pageCount | fileType,
            BatchName = indexedBy | dateEntered,
            ProcessFields = indexedBy | lastModified,
            DXC = indexedBy | lastModified,
            GlobalExports = lastModified,
            DocumentID = lastModified,
            EndOfProduction = all,
            All = all
        }
        public static void UpdateSystemFields(ProcessContainer container, SystemFieldTypes types)
        {
            CaptureApi connector = container.Process.ProcessType == Process.ProcessTypes.GlobalAction ? new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], container.Process.Username, container.Process.Password, false) : new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], container.ServiceName, container.Process.ThreadToken, container.UID, false);
            foreach (var property in container.Process.Properties.Where(p => p.ID > 0 && p.Type != PropertyType.Table))
            {
                // Admin fields are read through the Field API and the rest through SSAPI with the
                // portal, database, field id and thread token; this makes one request per
                // property.
                var field = property.SourceType == FieldSource.AdminField ? connector.Requests.Field.GetField(property.FieldID, 1) : connector.Requests.SSAPI.GetField(property.PortalID, property.DBID, property.FieldID, container.Process.ThreadToken);
                SystemFieldTypes systemType;
                // Example: with types = ProcessFields (2|8), a property on "indexedBy" is updated
                // and one on "fileType" is skipped. A name such as "All" can pass this filter, but
                // the switch below matches only the five base names.
                if (string.IsNullOrEmpty(field.SystemField) || !Enum.TryParse(field.SystemField, out systemType) || !types.HasFlag(systemType))
                    continue;

                UpdateSystemField(property, field, container);
            }
        }

        public static void UpdateSystemField(Property property, AdminField field, ProcessContainer processContainer) => UpdateSystemField(property, field, processContainer.Process, processContainer.ServiceName);

        public static void UpdateSystemField(Property property, AdminField field, Process process, string identity)
        {
            switch (field.SystemField)
            {
                // When the File property has a value, its PDF or TIFF page count is used, with the
                // extension checked in any case, and other file types give "0". Without it, the
                // page count is used only when there is no target file path. Otherwise the value
                // is kept, but confidence is still set to 100.
                case nameof(SystemFieldTypes.pageCount):
                    //If we're fired off before pages are split out, use the value in the original image file
                    if (!string.IsNullOrEmpty(process.Properties.FirstOrDefault(p => p.ID == (int)PropertyKeys.File)?.Value))
                    {
                        var filePath = process.Properties.FirstOrDefault(p => p.ID == (int)PropertyKeys.File).Value;
                        if (Path.GetExtension(filePath).ToUpper() == ".PDF")
                            property.Value = new Imaging.ATK.PdfDoc().GetPageCount(filePath).ToString();
                        else if (Path.GetExtension(filePath.ToUpper()) == ".TIFF" || Path.GetExtension(filePath.ToUpper()) == ".TIF")
                            property.Value = new Imaging.ATK.TiffDoc().GetTiffPageCount(filePath).ToString();
                        else
                            property.Value = "0";
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(process.TargetFile?.Path))
                        {
                            if (process.FilePages != null)
                                property.Value = process.FilePages.Count.ToString();
                            else
                                property.Value = "0";
                        }
                    }
                    property.Confidence = 100;
                    break;

                // Through the ProcessContainer overload, identity is the container's ServiceName.
                case nameof(SystemFieldTypes.indexedBy):
                    property.Value = identity;
                    property.Confidence = 100;
                    break;

                // Written only once; the UTC time uses a literal Z suffix.
                case nameof(SystemFieldTypes.dateEntered):
                    if (string.IsNullOrEmpty(property.Value))
                    {
                        property.Value = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                        property.Confidence = 100;
                    }
                    break;

                // Date-type fields, matched in any case, get the current UTC time, and all other
                // types get the identity.
                case nameof(SystemFieldTypes.lastModified):
                    property.Value = field.Type.ToLower() == "date"
                        ? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                        : identity;
                    property.Confidence = 100;
                    break;

                case nameof(SystemFieldTypes.fileType):
                    // The first page's path wins, then the File property, then the target file. An
                    // empty File value stops the chain and gives an empty extension; otherwise the
                    // value keeps its dot, such as ".tif".
                    var file = process.FilePages?.FirstOrDefault()?.Path ??
                               process.Properties.FirstOrDefault(p => p.ID == (int)PropertyKeys.File)?.Value ??
                               process.TargetFile?.Path;
                    if (file == null)
                        break;
                    property.Value = Path.GetExtension(file);
                    property.Confidence = 100;
                    break;
            }
        }
    }
}
