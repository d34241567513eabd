/*
 * Collects a document's field data plus workflow property values into a Result, reformats the
 * values by field masks, and writes them to a CSV file or to two SQL Server tables. Execute drives
 * the flow: it fetches repository data, appends a Field and FieldItems for each property, calls
 * FormatDocumentData, and then either CsvExport or DAExport. CreateTable, GetDataRow and the
 * column checks all rely on index i of Result.Fields describing index i of every Doc's Fields
 * array. Outside GCW mode it also writes an audit log entry. Failures set the process status and
 * are rethrown; success continues into base.Execute.
 */
using Newtonsoft.Json;
using Ixretix.ApiConnector;
using Ixretix.CaptureConnector;
using Ixretix.Data.Csv;
using Ixretix.Imaging.eDoc;
using Ixretix.Objects;
using Ixretix.Validation;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitExportData : ExportData
    {
        /// <summary>
        /// Reaches base.Execute only after every export step has succeeded. Any exception updates
        /// Processor.Process.Status and propagates, so base.Execute is skipped.
        /// </summary>
        public override string Execute(ref ProcessContainer Processor)
        {
            //Create CaptureAPI
            CaptureApi captureApi = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"],
                Processor.Process.Username, Processor.Process.Password);
            // licenseToken stays empty in GCW mode, and secureId does too; both are read again
            // only by the audit call, which is also skipped in that mode.
            string licenseToken = string.Empty;
            try
            {
                // Fields and Docs start as empty lists, so the property loop can append to them
                // even when no repository data is loaded.
                Result exportResult = new Result();
                exportResult.Fields = new List<Field>();
                exportResult.Docs = new List<Doc>();
                string secureId = "";

                // Outside GCW mode the portal connection is resolved and the document's secure ID
                // is fetched for every process type. Only Repository processes load the existing
                // record and archive field definitions; other types keep the empty lists.
                if (ConfigurationManager.AppSettings["EngineMode"] != "GCW")
                {
                    //Create Repository Connection
                        BatchConnection ssPortal = captureApi.Requests.Portals.GetPortalConnectionInformation(Processor.GSPortalID);
                            IxretixApi ssApi = new IxretixApi(ssPortal);
                    //Get Base Document Data
                    licenseToken = Processor.Process.LicenseToken;
                    secureId = ssApi.Requests.Documents.GetDocumentSecureID(Processor.Process.SSDocument.SSDBID,
                       Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID,
                       licenseToken);

                    if (Processor.Process.ProcessType == ProcessType.Repository)
                    {
                        // Docs and Fields are replaced together here, so the archive field order
                        // is expected to match the field order of each returned record.
                        exportResult.Docs = ssApi.Requests.Documents.GetDocumentRecord(Processor.Process.SSDocument.SSDBID,
                                            Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID,
                                            licenseToken, secureId, true);
                        exportResult.Fields = ssApi.Requests.Archives.GetArchiveFields(Processor.Process.SSDocument.SSDBID,
                            Processor.Process.SSDocument.SSArchiveID, licenseToken);
                    }
                }


                //If document does not contain data, initialize document record to place properties within
                if (ConfigurationManager.AppSettings["EngineMode"] == "GCW" || exportResult.Docs.Count() < 1)
                {
                    // Guarantees a Docs[0] for the later steps that index it. In GCW mode nothing
                    // was fetched, so this always adds the first, empty Doc.
                    exportResult.Docs.Add(new Doc());
                }
                    

                //Get Properties and add to document data
                if (IncludeProperties || ConfigurationManager.AppSettings["EngineMode"] == "GCW")
                {
                    // Runs once, before any property is read. In GCW mode properties are exported
                    // even when IncludeProperties is false.
                    SystemFields.UpdateSystemFields(Processor, SystemFields.SystemFieldTypes.GlobalExports);
                    // Each property appends its Field entries to exportResult.Fields. In the same
                    // iteration it appends its FieldItems to the Docs, keeping positions paired. A
                    // non-table property adds one Field and one item per Doc. A table-field
                    // property adds one Field per column.
                    for (int i = 0; i < Processor.Process.Properties.Count; i++)
                    {
                        //Get property source field information
                        CaptureApi CaptureConnector = Processor.Process.ProcessType == ProcessType.Repository ?
                            new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password) :
                            new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);
                        // Starts as an empty object so that a source type other than Field or
                        // Remote still has an AdminField to fill locally.
                        AdminField PropertyAdminField = new AdminField();
                        TableField PropertyTableField = new TableField();
                        if (Processor.Process.Properties[i].Type != Objects.Properties.PropertyType.TableField)
                        {
                            if (Processor.Process.Properties[i].SourceType == Property.PropertySourceType.Field)
                            {
                                // Field sources are resolved by field ID. Remote sources also need
                                // the property's portal and DBID plus the thread token.
                                PropertyAdminField = CaptureConnector.Requests.Field.GetField(Processor.Process.Properties[i].FieldID);
                            }
                            else if (Processor.Process.Properties[i].SourceType == Property.PropertySourceType.Remote)
                            {
                                PropertyAdminField = CaptureConnector.Requests.SSAPI.GetField(
                                    Processor.Process.Properties[i].PortalID, Processor.Process.Properties[i].DBID, Processor.Process.Properties[i].FieldID, Processor.Process.ThreadToken);
                            }
                            else
                            {
                                // Other source types get a locally built text field: the
                                // property's name and ID, type Character, length 100, not
                                // required.
                                PropertyAdminField.Name = Processor.Process.Properties[i].Name;
                                PropertyAdminField.ID = Processor.Process.Properties[i].ID;
                                PropertyAdminField.Type = "Character";
                                PropertyAdminField.Required = false;
                                PropertyAdminField.Length = 100;
                            }

                            //Convert property source information from fields to Field
                            exportResult.Fields.Add(ConvertToField(Processor.Process.Properties[i], PropertyAdminField));
                        }
                        else
                        {
                            //this property is a table field
                            if (Processor.Process.Properties[i].SourceType == Property.PropertySourceType.Field)
                            {
                                // The returned TableField.Fields holds column field IDs. Each
                                // column is then looked up one by one and becomes its own Field,
                                // with Parent set to -1 by ConvertToField.
                                PropertyTableField = CaptureConnector.Requests.Field.GetTableField(Processor.Process.Properties[i].FieldID);
                            }
                            else if (Processor.Process.Properties[i].SourceType == Property.PropertySourceType.Remote)
                            {
                                PropertyTableField = CaptureConnector.Requests.SSAPI.GetTableField(
                                    Processor.Process.Properties[i].PortalID, Processor.Process.Properties[i].DBID,
                                    Processor.Process.Properties[i].FieldID, Processor.Process.ThreadToken);
                            }
                            //Loop through table field re: field id
                            foreach (int tableFieldID in PropertyTableField.Fields)
                            {
                                if (Processor.Process.Properties[i].SourceType == Property.PropertySourceType.Field)
                                {
                                    // Column lookups follow the same Field/Remote split as the
                                    // table lookup itself.
                                    PropertyAdminField = CaptureConnector.Requests.Field.GetField(tableFieldID);
                                }
                                else if (Processor.Process.Properties[i].SourceType == Property.PropertySourceType.Remote)
                                {
                                    PropertyAdminField = CaptureConnector.Requests.SSAPI.GetField(
                                        Processor.Process.Properties[i].PortalID, Processor.Process.Properties[i].DBID, tableFieldID, Processor.Process.ThreadToken);
                                }

                                //Convert property source information from fields to Field
                                exportResult.Fields.Add(ConvertToField(Processor.Process.Properties[i], PropertyAdminField));
                            }
                        }

                        //Export property data to document data
                        FieldItem PropertyFieldItem = new FieldItem();
                        // The item takes the property's FieldID. ConvertToField, however, gives
                        // the matching Field an ID of 0, so SQL column names come from Field.Prop,
                        // not from this ID.
                        PropertyFieldItem.ID = Processor.Process.Properties[i].FieldID;
                        // Value takes precedence. MValue is used only when Value is null and
                        // MValue has entries. A table-field property reaches its per-column path
                        // only when both are empty. Any other property with neither gets "".
                        if (Processor.Process.Properties[i].Value != null)
                        {
                            PropertyFieldItem.VAL = Processor.Process.Properties[i].Value;
                        }
                        else if (Processor.Process.Properties[i].MValue != null && Processor.Process.Properties[i].MValue.Count > 0)
                        {
                            // Copies each MValue entry's Value, in order, into the item's MVAL
                            // list.
                            FieldItem SyncItem = new FieldItem();
                            for (int j = 0; j < Processor.Process.Properties[i].MValue.Count; j++)
                            {
                                SyncItem.MVAL.Add(Processor.Process.Properties[i].MValue[j].Value);
                            }
                            PropertyFieldItem.MVAL = SyncItem.MVAL;
                        }
                        else if (Processor.Process.Properties[i].Type == Objects.Properties.PropertyType.TableField)
                        {
                            // With no table values recorded, every column gets one empty entry, so
                            // the table still yields one blank row per Doc.
                            if (Processor.Process.Properties[i].TableFields == null)
                            {
                                Processor.Process.Properties[i].TableFields = new Dictionary<int, List<FieldValue>>();
                                foreach (int tableFieldID in PropertyTableField.Fields)
                                {
                                    Processor.Process.Properties[i].TableFields.Add(tableFieldID, new List<FieldValue>() { new FieldValue("", 100) });
                                }
                            }

                            //Add additional docs if missing
                            foreach (KeyValuePair<int, List<FieldValue>> keyValuePair in Processor.Process.Properties[i].TableFields)
                            {
                                // Grows Docs to the length of the longest column list. Example: 1
                                // Doc and a column with 3 values gives two more Docs, 3 in all.
                                while (exportResult.Docs.Count < keyValuePair.Value.Count)
                                {
                                    Doc dupDoc = new Doc();
                                    // The JSON round trip makes a deep copy of Docs[0], so
                                    // blanking values in the copy leaves Docs[0] unchanged.
                                    dupDoc = JsonConvert.DeserializeObject<Doc>(JsonConvert.SerializeObject(exportResult.Docs[0]));
                                    // Blanks only items whose Field has a non-zero Parent, the
                                    // table columns added earlier. Header and multi-value data
                                    // therefore repeat on every copied Doc. Position j in Fields
                                    // and in the Doc's items must line up for this to hit the
                                    // right items.
                                    for (int j = 0; dupDoc.Fields != null && j < dupDoc.Fields.Count(); j++)
                                    {
                                        if (exportResult.Fields[j].Parent != 0)
                                        {
                                            dupDoc.Fields[j].VAL = "";
                                        }
                                    }
                                    exportResult.Docs.Add(dupDoc);
                                }
                            }

                            //add all table field property values to document data
                            foreach (KeyValuePair<int, List<FieldValue>> keyValuePair in Processor.Process.Properties[i].TableFields)
                            {
                                // Doc j receives the column's j-th value, or "" when the column is
                                // shorter. Example: values [a, b] across 3 Docs give a, b, "".
                                for (int j = 0; j < exportResult.Docs.Count; j++)
                                {
                                    FieldItem PropertyItem = new FieldItem();
                                    PropertyItem.ID = keyValuePair.Key;
                                    if (keyValuePair.Value.Count > j)
                                    {
                                        PropertyItem.VAL = keyValuePair.Value[j].Value;
                                    }
                                    else
                                    {
                                        PropertyItem.VAL = "";
                                    }
                                    List<FieldItem> fieldItems = new List<FieldItem>();
                                    // Fields is an array, so a new item is appended by copying to
                                    // a list, adding, and storing a new array. A null array is
                                    // treated as empty.
                                    if (exportResult.Docs[j].Fields != null)
                                        fieldItems = exportResult.Docs[j].Fields.ToList();
                                    fieldItems.Add(PropertyItem);
                                    exportResult.Docs[j].Fields = fieldItems.ToArray();
                                }
                            }
                        }
                        else
                        {
                            PropertyFieldItem.VAL = "";
                        }

                        //add single value property to documents
                        if (Processor.Process.Properties[i].Type != Objects.Properties.PropertyType.TableField)
                        {
                        // Appends the item to every Doc, including copies created by earlier
                        // table-field properties. Docs copied later from Docs[0] will carry it
                        // too.
                        for (int j = 0; j < exportResult.Docs.Count;j++)
                        {
                            List<FieldItem> fieldItems = new List<FieldItem>();
                            if (exportResult.Docs[j].Fields != null)
                                fieldItems = exportResult.Docs[j].Fields.ToList();
                            fieldItems.Add(PropertyFieldItem);
                            exportResult.Docs[j].Fields = fieldItems.ToArray();
                        }
                    }
                    }
                }

                //format document data
                exportResult = FormatDocumentData(exportResult);

                //Export data to SQL or export file csv
                if (base.DestinationType == DestinationTypes.File)
                {
                    // In File mode ExportPath is the target file path. In the SQL branch the same
                    // setting is passed to DAExport as the connection string.
                    string ExportFile = ExportPath;
                    // CreateDirectory also succeeds when the folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(ExportPath));
                    // Without AppendExisting an existing file is never overwritten; a numbered
                    // name is chosen instead. Example: with data.csv present, data_1.csv is tried,
                    // then data_2.csv, until one is free. The split uses the last backslash and
                    // the last dot of the path.
                    if (!AppendExisting && File.Exists(ExportFile))
                    {
                        int copyCount = 0;
                        string newPath = ExportFile.Substring(0, ExportFile.LastIndexOf(@"\") + 1);
                        string noExt = ExportFile.Substring(ExportFile.LastIndexOf(@"\") + 1, ExportFile.LastIndexOf(".") - (ExportFile.LastIndexOf(@"\") + 1));
                        string ext = ExportFile.Substring(ExportFile.LastIndexOf("."));

                        while (File.Exists(ExportFile))
                        {
                            copyCount++;
                            string validName = noExt + "_" + copyCount;
                            ExportFile = newPath + validName + ext;
                        }
                    }

                    // Archive and document IDs fall back to 0 when no SSDocument is set.
                    CsvExport Export = new CsvExport(Processor.Process.SSDocument!=null?Processor.Process.SSDocument.SSArchiveID:0,
                        new int[] { Processor.Process.SSDocument != null ? Processor.Process.SSDocument.SSDocumentID : 0},
                        ExportFile, AppendExisting);
                    int exportResponse = Export.ExportData(IncludeHeaders, exportResult);
                }
                else
                {
                    //Create Table if it does not exist
                    //Setup Insert Row
                    DAExport sqlexport = new DAExport(ExportPath);
                    // The header table receives one row per run. Its columns are the single-value,
                    // non-table fields.
                    string DefaultTableName = "s9GlobalExports";
                    // A missing table is created from the current field set. An existing table
                    // only gains missing columns, added as varchar(max). No column is ever
                    // removed.
                    if (!sqlexport.TableExists(DefaultTableName))
                    {
                        CreateTable(sqlexport, DefaultTableName, exportResult);
                    }
                    else
                    {
                        foreach (Field field in exportResult.Fields)
                        {
                            int index = exportResult.Fields.IndexOf(field);
                            // Docs[0] decides the column kind. A field whose first item has MVAL
                            // entries belongs to the multi-value table instead.
                            FieldItem PropertyItem = exportResult.Docs[0].Fields[index];
                            if (field.Parent == 0 && (PropertyItem.MVAL == null || PropertyItem.MVAL.Count == 0))
                            {
                                string fieldName;
                                if (field.ID != 0)
                                {
                                    // These names must match CreateTable and the "Header" case of
                                    // GetDataRow, because InsertTableRow addresses columns by
                                    // name.
                                    fieldName = "Field" + field.ID;
                                }
                                else
                                {
                                    fieldName = GetPropertyName(field.Prop);
                                }
                                if (!sqlexport.ColumnExists(DefaultTableName, fieldName))
                                {
                                    sqlexport.AddColumn(DefaultTableName, fieldName);
                                }
                            }
                        }
                    }

                    SQLRow sqlRow = new SQLRow();
                    // GetDataRow is called with its default DocIndex of 0, so only the first Doc's
                    // values reach the header table.
                    sqlRow = GetDataRow(ref Processor, "Header", exportResult);
                    sqlexport.InsertTableRow(DefaultTableName, sqlRow);



                    //Create Table if it does not exist
                    //Loop through each MV Row and Setup Insert Row
                    string MVDefaultTableName = "s9GlobalExportsTableData";
                    // One table holds both multi-value rows and table-field rows. CreateTable for
                    // this name adds only the multi-value columns; table-field columns are added
                    // further down.
                    if (!sqlexport.TableExists(MVDefaultTableName))
                    {
                        CreateTable(sqlexport, MVDefaultTableName, exportResult);
                    }
                    else
                    {
                        foreach (Field field in exportResult.Fields)
                        {
                            int index = exportResult.Fields.IndexOf(field);
                            FieldItem PropertyItem = exportResult.Docs[0].Fields[index];
                            if (PropertyItem.MVAL != null && PropertyItem.MVAL.Count > 0)
                            {
                                string fieldName;
                                if (field.ID != 0)
                                {
                                    fieldName = "MVField" + field.ID;
                                }
                                else
                                {
                                    fieldName = "MVProperty" + field.Prop;
                                }
                                if (!sqlexport.ColumnExists(MVDefaultTableName, fieldName))
                                {
                                    sqlexport.AddColumn(MVDefaultTableName, fieldName);
                                }
                            }
                        }
                    }


                    // MVCount is the largest MVAL count among Docs[0]'s items, and the multi-value
                    // table gets that many rows. Example: fields with 2 and 4 entries give 4 rows,
                    // and the shorter field's last two rows hold "".
                    int MVCount = 0;
                    for (int j = 0; j < exportResult.Docs[0].Fields.Length; j++)
                    {
                        if (exportResult.Docs[0].Fields[j].MVAL.Count > MVCount)
                        {
                            MVCount = exportResult.Docs[0].Fields[j].MVAL.Count;
                        }
                    }

                    // When no field has multiple values, MVCount stays 0 and no multi-value row is
                    // inserted.
                    for (int i = 0; i < MVCount; i++)
                    {
                        SQLRow mvRow = new SQLRow();
                        mvRow = GetDataRow(ref Processor, "MV", exportResult, 0, i);
                        sqlexport.InsertTableRow(MVDefaultTableName, mvRow);
                    }

                    //Create Table if it does not exist
                    //Loop through each Doc
                    if (sqlexport.TableExists(MVDefaultTableName))
                    {
                        // Table columns, those with a non-zero Parent, are added here even right
                        // after CreateTable, because CreateTable never includes them. RegEx holds
                        // the source field ID set by ConvertToField. Example: property 7 with
                        // column field 12 gives TableProperty7-12.
                        foreach (Field field in exportResult.Fields)
                        {
                            if (field.Parent != 0)
                            {

                                string fieldName;
                                if (field.ID != 0)
                                {
                                    fieldName = "TableField" + field.ID;
                                }
                                else
                                {
                                    fieldName = "TableProperty" + field.Prop + "-" + field.RegEx;
                                }
                                if (!sqlexport.ColumnExists(MVDefaultTableName, fieldName))
                                {
                                    sqlexport.AddColumn(MVDefaultTableName, fieldName);
                                }
                            }
                        }
                    }

                    //Loop through each Doc and Setup Insert Row
                    for (int i = 0; i < exportResult.Docs.Count; i++)
                    {
                        // One row per Doc goes into the same table as the multi-value rows. Each
                        // such row fills only WorkflowID, ProcessID and the table-field columns.
                        SQLRow tableRow = new SQLRow();
                        tableRow = GetDataRow(ref Processor, "TFD", exportResult, i);
                        sqlexport.InsertTableRow(MVDefaultTableName, tableRow);
                    }


                }


                // Audit logging runs only outside GCW mode. It resolves the portal connection
                // again and reuses the licenseToken and secureId obtained at the start.
                if (ConfigurationManager.AppSettings["EngineMode"] != "GCW")
                {
                    //Add Audit Log Entry
                    LogEntry Entry = new LogEntry()
                    {
                        DatabaseID = Processor.Process.SSDocument.SSDBID,
                        ArchiveID = Processor.Process.SSDocument.SSArchiveID,
                        DocumentID = Processor.Process.SSDocument.SSDocumentID,
                        Message = "Document Data Exported: " + Title,
                        Time = DateTime.Now,
                        UserName = Thread.CurrentPrincipal.Identity.Name
                    };
                    BatchConnection ssPortal = captureApi.Requests.Portals.GetPortalConnectionInformation(Processor.GSPortalID);
                    IxretixApi ssApi = new IxretixApi(ssPortal);
                    ssApi.Requests.Documents.WriteDocumentAuditLogEntry(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID,
                        Processor.Process.SSDocument.SSDocumentID, Entry, licenseToken, secureId);
                }
            }
            catch (Exception exc)
            {
                // A LicenseExpiredException sets Error_License and propagates through "throw;".
                // Any other exception sets Error_Processing before being thrown again.
                if (exc is LicenseExpiredException)
                {
                    Processor.Process.Status = ProcessStatus.Error_License;
                    throw;
                }
                else
                {
                    Processor.Process.Status = ProcessStatus.Error_Processing;
                    throw exc;
                }
            }

            return base.Execute(ref Processor);
        }

        #region DataParsing

        /// <summary>
        /// Sets ID to 0 so SQL column names come from Prop, the workflow property ID. RegEx stores
        /// the admin field ID as text, which names table-field columns. Parent is -1 for
        /// table-field columns and 0 otherwise. Character, Numeric, Date and Decimal map to
        /// FieldType values. Any other type string leaves Type at its default.
        /// </summary>
        private Field ConvertToField(Property WFProperty, AdminField PropertyAdminField)
        {
            Field field = new Field();
            field.ID = 0;
            field.List = PropertyAdminField.List.ListId;
            field.ListF1 = PropertyAdminField.List.Primary.GetValueOrDefault();
            field.ListF2 = PropertyAdminField.List.Secondary.GetValueOrDefault();
            field.Mask = PropertyAdminField.Format;
            field.Name = PropertyAdminField.Name;
            if (WFProperty.Type == PropertyType.TableField)
            {
                field.Parent = -1;
            }
            else
            {
                field.Parent = 0;
            }
            field.Prop = WFProperty.ID;
            field.RegEx = PropertyAdminField.ID.ToString();
            field.Size = (int)PropertyAdminField.Length;
            switch (PropertyAdminField.Type)
            {
                case "Character":
                    field.Type = (int)FieldType.Text;
                    break;
                case "Numeric":
                    field.Type = (int)FieldType.Number;
                    break;
                case "Date":
                    field.Type = (int)FieldType.Date;
                    break;
                case "Decimal":
                    field.Type = (int)FieldType.Decimal;
                    break;
            }
            return field;
        }

        /// <summary>
        /// Reformats values in place for every Doc and every Field with a non-empty Mask, and
        /// returns the same Result. A multi-value item has each MVAL entry formatted. Otherwise VAL
        /// is formatted unless it is "". Text goes through string.Format with the mask. Number is
        /// parsed as long first, so non-numeric text throws FormatException. Date and Decimal
        /// values are replaced only when parsing succeeds. Example: mask N0 on "1234" gives "1,234"
        /// under an en-US culture. Each Doc needs at least as many items as there are Fields.
        /// </summary>
        private Result FormatDocumentData(Result DocumentData)
        {
            foreach (Doc doc in DocumentData.Docs)
            {
                for (int i = 0; i < DocumentData.Fields.Count; i++)
                {
                    if (DocumentData.Fields[i].Mask != "")
                    {
                        if (doc.Fields[i].MVAL != null && doc.Fields[i].MVAL.Count > 0)
                        {
                            for (int j = 0; j < doc.Fields[i].MVAL.Count; j++)
                            {
                                switch (DocumentData.Fields[i].Type)  //1=Text, 2=Integer, 3=Date, 4=Decimal, 0/default=Unknown
                                {
                                    case (int)FieldType.Text:
                                        doc.Fields[i].MVAL[j] = string.Format("{0:" + DocumentData.Fields[i].Mask + "}", doc.Fields[i].MVAL[j]);
                                        break;
                                    case (int)FieldType.Number:
                                        doc.Fields[i].MVAL[j] = string.Format("{0:" + DocumentData.Fields[i].Mask + "}", long.Parse(doc.Fields[i].MVAL[j]));
                                        break;
                                    case (int)FieldType.Date:
                                        Dates.DateValidation dateValidation;
                                        if (Dates.TryParseDate(doc.Fields[i].MVAL[j], DocumentData.Fields[i].Mask, out dateValidation, true))
                                            doc.Fields[i].MVAL[j] = dateValidation.Masked;
                                        break;
                                    case (int)FieldType.Decimal:
                                        Decimals.DecimalValidation decimalValidation;
                                        if (Decimals.TryParseDecimal(doc.Fields[i].MVAL[j], DocumentData.Fields[i].Mask, out decimalValidation, false))
                                            doc.Fields[i].MVAL[j] = decimalValidation.Masked;
                                        break;
                                }
                            }
                        }
                        else
                        {
                            if (doc.Fields[i].VAL != "")
                            {
                                switch (DocumentData.Fields[i].Type)     //1=Text, 2=Integer, 3=Date, 4=Decimal, 0/default=Unknown
                                {
                                    case (int)FieldType.Text:
                                        doc.Fields[i].VAL = string.Format("{0:" + DocumentData.Fields[i].Mask + "}", doc.Fields[i].VAL);
                                        break;
                                    case (int)FieldType.Number:
                                        doc.Fields[i].VAL = string.Format("{0:" + DocumentData.Fields[i].Mask + "}", long.Parse(doc.Fields[i].VAL));
                                        break;
                                    case (int)FieldType.Date:
                                        Dates.DateValidation dateValidation;
                                        if (Dates.TryParseDate(doc.Fields[i].VAL, DocumentData.Fields[i].Mask, out dateValidation, true))
                                            doc.Fields[i].VAL = dateValidation.Masked;
                                        break;
                                    case (int)FieldType.Decimal:
                                        Decimals.DecimalValidation decimalValidation;
                                        if (Decimals.TryParseDecimal(doc.Fields[i].VAL, DocumentData.Fields[i].Mask, out decimalValidation,false))
                                            doc.Fields[i].VAL = decimalValidation.Masked;
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            return DocumentData;
        }

        /// <summary>
        /// Drops a leading "{" and everything from the last "}" on. Example: "{USD}" gives "USD",
        /// and "{A}B}" gives "A}B" because Substring(1, 4 - 1) is taken. Text that does not start
        /// with "{", or has no "}", comes back unchanged.
        /// </summary>
        private string ParseCurrencySymbol(string Value)
        {
            string value = Value;
            if (value.StartsWith("{"))
            {
                if (value.Contains("}") && value.LastIndexOf("}") > -1)
                {
                    value = value.Substring(1, value.LastIndexOf("}") - 1);
                }
            }
            return value;
        }
        #endregion

        #region SQL
        /// <summary>
        /// Every table starts with WorkflowID and ProcessID columns, followed by the columns
        /// chosen by tableName.
        /// </summary>
        private void CreateTable(DAExport export, string tableName, Result DocumentData)
        {
            // WorkflowID and ProcessID lead every table. Any table name other than the two handled
            // below yields only those two columns.
            SQLTable sqlTable = new SQLTable();
            sqlTable.Name = tableName;
            SQLColumn column = new SQLColumn();
            column.ColumnName = "WorkflowID";
            column.DataType = "varchar(max)";
            sqlTable.Columns.Add(column);
            SQLColumn column2 = new SQLColumn();
            column2.ColumnName = "ProcessID";
            column2.DataType = "int";
            sqlTable.Columns.Add(column2);
            foreach (Field field in DocumentData.Fields)
            {
                bool isProperty = false;
                bool isMVProperty = false;
                switch (tableName)
                {
                    case "s9GlobalExports":
                        int index = DocumentData.Fields.IndexOf(field);
                        FieldItem PropertyItem = DocumentData.Docs[0].Fields[index];
                        // Uses the same test as the header row in GetDataRow: Parent 0 and no MVAL
                        // entries in Docs[0].
                        isProperty = field.Parent == 0 && (PropertyItem.MVAL == null || PropertyItem.MVAL.Count == 0);
                        break;
                    case "s9GlobalExportsTableData":
                        index = DocumentData.Fields.IndexOf(field);
                        PropertyItem = DocumentData.Docs[0].Fields[index];
                        // Only multi-value columns are chosen here. Table-field columns come later
                        // in Execute.
                        isMVProperty = PropertyItem.MVAL != null && PropertyItem.MVAL.Count > 0;
                        break;
                }
                if (isProperty)
                {
                    SQLColumn column3 = new SQLColumn();
                    if (field.ID != 0)
                    {
                        column3.ColumnName = "Field" + field.ID;
                    }
                    else
                    {
                        // A field ID of 0 means a property, so the name comes from
                        // GetPropertyName.
                        column3.ColumnName = GetPropertyName(field.Prop);
                    }
                    column3.DataType = "varchar(max)";
                    sqlTable.Columns.Add(column3);
                }
                if (isMVProperty)
                {
                    SQLColumn column4 = new SQLColumn();
                    if (field.ID != 0)
                    {
                        column4.ColumnName = "MVField" + field.ID;
                    }
                    else
                    {
                        column4.ColumnName = "MVProperty" + field.Prop;
                    }
                    column4.DataType = "varchar(max)";
                    sqlTable.Columns.Add(column4);
                }
            }
            // The column list is handed to DAExport, which builds and runs the CREATE TABLE
            // statement.
            export.CreateTable(sqlTable);
        }

        /// <summary>
        /// Builds one insert row: WorkflowID and ProcessID as strings, then cells chosen by
        /// ExportType. "Header" takes single-value, non-table fields from Docs[DocIndex]. "MV"
        /// takes entry MVIndex of each multi-value field. "TFD" takes every table column's VAL. Any
        /// other ExportType returns just the two ID cells. Naming rules are shared with CreateTable
        /// and the column loops in Execute, so they must change together.
        /// </summary>
        private SQLRow GetDataRow(ref ProcessContainer Processor, string ExportType, Result DocumentData, int DocIndex = 0, int MVIndex = 0)
        {
            SQLRow sqlRow = new SQLRow();
            SQLCell cell = new SQLCell();
            cell.ColumnName = "WorkflowID";
            cell.Value = Processor.Process.WorkflowID.ToString();
            sqlRow.Cells.Add(cell);
            SQLCell cell2 = new SQLCell();
            cell2.ColumnName = "ProcessID";
            cell2.Value = Processor.Process.ID.ToString();
            sqlRow.Cells.Add(cell2);
            switch (ExportType)
            {
                case "Header":
                    for (int i = 0; i < DocumentData.Fields.Count; i++)
                    {
                        FieldItem PropertyItem = DocumentData.Docs[0].Fields[i];
                        if (DocumentData.Fields[i].Parent == 0 && (PropertyItem.MVAL == null || PropertyItem.MVAL.Count == 0))
                        {
                            SQLCell SQLCell = new SQLCell();
                            if (DocumentData.Fields[i].ID != 0)
                            {
                                SQLCell.ColumnName = "Field" + DocumentData.Fields[i].ID;
                            }
                            else
                            {
                                SQLCell.ColumnName = GetPropertyName(DocumentData.Fields[i].Prop);
                            }
                            SQLCell.Value = DocumentData.Docs[DocIndex].Fields[i].VAL;
                            sqlRow.Cells.Add(SQLCell);
                        }
                    }
                    break;
  

                case "MV":
                    // Columns are chosen from Docs[0], while values are read from Docs[DocIndex].
                    // Execute always passes DocIndex 0 for this case.
                    Doc doc = DocumentData.Docs[0];
                    for (int j = 0; j < doc.Fields.Length; j++)
                    {
                        if (doc.Fields[j].MVAL != null && doc.Fields[j].MVAL.Count > 0)
                        {
                            SQLCell SQLCell2 = new SQLCell();
                            if (DocumentData.Fields[j].ID != 0)
                            {
                                SQLCell2.ColumnName = "MVField" + DocumentData.Fields[j].ID;
                            }
                            else
                            {
                                SQLCell2.ColumnName = "MVProperty" + DocumentData.Fields[j].Prop;
                            }
                            // Example: MVIndex 2 with a field of 2 entries gives "", so shorter
                            // lists pad the later rows.
                            if (MVIndex < doc.Fields[j].MVAL.Count)
                            {
                                SQLCell2.Value = DocumentData.Docs[DocIndex].Fields[j].MVAL[MVIndex];
                            }
                            else
                            {
                                SQLCell2.Value = "";
                            }

                            sqlRow.Cells.Add(SQLCell2);
                        }
                    }

                    break;
                case "TFD":
                    for (int i = 0; i < DocumentData.Fields.Count; i++)
                    {
                        if (DocumentData.Fields[i].Parent != 0)
                        {
                            SQLCell SQLCell = new SQLCell();
                            if (DocumentData.Fields[i].ID != 0)
                            {
                                SQLCell.ColumnName = "TableField" + DocumentData.Fields[i].ID;
                            }
                            else
                            {
                                SQLCell.ColumnName = "TableProperty" + DocumentData.Fields[i].Prop + "-" + DocumentData.Fields[i].RegEx;
                            }
                            // Each Doc supplies one row of table values, and the copies made in
                            // Execute carry blanks where a column ran out.
                            SQLCell.Value = DocumentData.Docs[DocIndex].Fields[i].VAL;
                            sqlRow.Cells.Add(SQLCell);
                        }
                    }
                    break;
            }
            return sqlRow;
        }

        /// <summary>
        /// Maps property IDs 0 through -6 to fixed column names. Any other ID gives "Property" plus
        /// the number: 15 becomes Property15 and -7 becomes Property-7.
        /// </summary>
        private string GetPropertyName(int PropertyID)
        {
            switch (PropertyID)
            {
                case 0:
                    return "BatchID";
                case -1:
                    return "FilePath";
                case -2:
                    return "ActiveTemplate";
                case -3:
                    return "ValidationUser";
                case -4:
                    return "OriginalFileName";
                case -5:
                    return "ScanUser";
                case -6:
                    return "ReleasedFilePath";
                default:
                    return "Property" + PropertyID;
            }
        }

        #endregion
    }
}
