/*
 * Runs an import of an Import document. For each archive entry it validates the database id,
 * resolves the archive id from a number or a name, and loads the field definitions for archive 0
 * and for the target archive. For each document whose file exists, it renames placeholder fields,
 * checks required fields, adds missing system fields, and fills blank stamp values. It then
 * converts values into index items keyed by database field id, uploads the file through
 * ImportUtility and deletes the source file. Each error is written to the console with a timestamp
 * and rethrown, so the first failing document ends the whole call. Field behavior is driven by
 * FileProps.FIELDPROPS bit flags in each Field.Prop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixretix.Objects.XMLImport;
using Ixretix.Objects;
using Ixretix.IO;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DirectConnectService
{
    public class Processor
    {
        
        TEMPFILES s9Io = new TEMPFILES();

        /// <summary>
        /// Passed to the ImportUtility created for each ProcessXml call.
        /// </summary>
        private string CurrentLicenseToken = "";

        public Processor(string LicenseToken)
        {

            CurrentLicenseToken = LicenseToken;
           
        }

        /// <summary>
        /// A fresh ImportUtility, and with it a fresh API client, is built on every call. A
        /// construction failure is logged and rethrown as InvalidOperationException.
        /// </summary>
        public void ProcessXml(Import docItems)
        {
            ImportUtility import = null;
            try { import = new ImportUtility(CurrentLicenseToken); }
            catch (System.Exception ex) { Console.WriteLine(DateTime.Now.ToString() + "\t" + "Unable to initialize application connection: " + ex.Message); throw new InvalidOperationException("Unable to initialize application connection.", ex); }
            if (docItems.Archive != null)
            {
                foreach (Ixretix.Objects.XMLImport.Archive docArchive in docItems.Archive)
                {
                    //validate and grab DbId
                    int DBId = 0;
                    // TryParse leaves 0 when Connection is not numeric, so the <= 0 check rejects
                    // it. The id must then also appear in the API's database list.
                    Int32.TryParse(docArchive.Connection, out DBId);
                    if (DBId <= 0) { Console.WriteLine(DateTime.Now.ToString() + "\t" +"Could not parse database ID."); throw new InvalidOperationException("Could not parse database ID."); }
                    if (!import.ValidateDBId(DBId)) { Console.WriteLine(DateTime.Now.ToString() + "\t" +"Could not validate database ID with the API."); throw new InvalidOperationException("Could not validate database ID with the API."); }

                    //Try to get archiveID based on Archive name.
                    int archiveId = 0;
                    int parentArchiveId = 0;

                    try
                    {
                        // A Name that parses to a nonzero integer is used directly as the archive
                        // id. Otherwise the id is looked up by the last segment of the name, and 0
                        // means not found. The "Archive not found" exception thrown inside this
                        // try is caught by the catch below and wrapped a second time.
                        int.TryParse(docArchive.Name, out archiveId);
                        if (archiveId == 0)
                        {
                            archiveId = import.GetArchiveId(docArchive.Name, DBId);
                            if (archiveId <= 0) { Console.WriteLine(DateTime.Now.ToString() + "\t" +"Archive not found.  Archive value is " + docArchive.Name); throw new InvalidOperationException("Archive not found.  Archive value is " + docArchive.Name); }
                        }
                    }
                    catch (System.Exception ex) { Console.WriteLine(DateTime.Now.ToString() + "\t" +"Error getting specified ArchiveID from API. " + ex.Message); throw new InvalidOperationException("Error getting specified ArchiveID from API.", ex); }

                    //set parent for sub-archives  
                    parentArchiveId = archiveId;

                    //get fields arrays
                    List<Ixretix.Objects.Field> archiveRootFields = null;
                    List<Ixretix.Objects.Field> archiveFields = null;
                    bool useSubArchiveFields = false;

                    try
                    {
                        // Archive 0's fields are the lookup that maps document field names to
                        // database field ids. The target archive's fields decide placeholder
                        // names, required fields and system fields.
                        archiveRootFields = import.GetArchiveFields(0, DBId);
                        archiveFields = import.GetArchiveFields(archiveId, DBId);
                    }
                    catch (System.Exception ex) { Console.WriteLine(DateTime.Now.ToString() + "\t" +"Error getting field lists. " + ex.Message); throw new InvalidOperationException("Error getting field lists.", ex); }

                    //iterate all documents in archive
                    foreach (Ixretix.Objects.XMLImport.Document doc in docArchive.Document)
                    {
                        // Every document starts from the entry's resolved archive id.
                        archiveId = parentArchiveId;
                        
                        if (doc.Fields != null && archiveFields != null)
                        {
                            // Null values become "" so later Trim calls and the save path see a
                            // string.
                            foreach (FeedField field in doc.Fields)
                            {
                                //Found an issue with the fields not being saved  Field value
                                //has to be "" in order for the the data to save.

                                if (field.value == null) { 
                                    field.value = ""; 
                                }
                            }
                        }

                        if (useSubArchiveFields)
                        {
                            //master fields are removed, no need to skip
                            archiveFields = new List<Field>();
                        }


                        // Each document is stamped with its archive id, connection and type. Only
                        // documents whose DocFile.FileLoc exists on disk are processed after this;
                        // the others are skipped without any log line.
                        doc.ArchiveId = archiveId.ToString();
                        doc.Connection = docArchive.Connection;
                        doc.Type = "Archive";

                        //actual file transfer occurs here
                        if (File.Exists(doc.DocFile.FileLoc))
                        {
                            //replace fields
                            int index = 0;
                            // Fields whose names start with "ssF" take the archive's field names
                            // in order. For example, document fields [ssF1, Title, ssF2] with
                            // archive fields [A, B, C] become [A, Title, B]. The counter advances
                            // only on placeholders, and extra placeholders keep their names once
                            // the archive fields run out.
                            foreach (FeedField fieldItem in doc.Fields)
                            {
                                if (fieldItem.Name.StartsWith("ssF"))
                                {
                                    if (archiveFields != null && index < archiveFields.Count)
                                    {
                                        fieldItem.Name = archiveFields[index].Name;
                                        index++;
                                    }
                                }
                            }

                            //Requirement Check
                            List<Field> requiredFields = archiveFields.Where(requiredFieldItem => ((requiredFieldItem.Prop & (int)FileProps.FIELDPROPS.FIELD_REQUIRED) == (int)FileProps.FIELDPROPS.FIELD_REQUIRED)).ToList();
                            bool ensureRequiredFields = false;
                            List<string> missingRequiredFields = new List<string>();
                            // Every required field of the archive must appear among the document's
                            // field names, with case-sensitive matching. The first one missing
                            // aborts the run with InvalidDataException.
                            foreach (Field requiredItem in requiredFields)
                            {
                                if (doc.Fields.Where(x => x.Name == requiredItem.Name).Count() <= 0)
                                {
                                    Console.WriteLine(DateTime.Now.ToString() + "\t" +"Target Archive contains required fields.  Required fields are not provided for this import operation.");
                                    throw new InvalidDataException("Target Archive contains required fields.  Required fields are not provided for this import operation.");
                                }
                            }

                            //populate system fields
                            List<FeedField> systemFeedFields = new List<FeedField>();

                            // Selects archive fields that carry any of seven flags: timestamp,
                            // user stamp, server-side timestamp, server-side user stamp, file
                            // extension, page count or retention date.
                            List<Field> systemFields = archiveFields.Where(systemFieldItem => ((systemFieldItem.Prop & (int)(FileProps.FIELDPROPS.FIELD_TIMESTAMP)) == (int)(FileProps.FIELDPROPS.FIELD_TIMESTAMP)) | ((systemFieldItem.Prop & (int)(FileProps.FIELDPROPS.FIELD_USERSTAMP)) == (int)(FileProps.FIELDPROPS.FIELD_USERSTAMP)) | ((systemFieldItem.Prop & (int)(FileProps.FIELDPROPS.FIELD_SS_TIMESTAMP)) == (int)(FileProps.FIELDPROPS.FIELD_SS_TIMESTAMP)) | ((systemFieldItem.Prop & (int)(FileProps.FIELDPROPS.FIELD_SS_USERSTAMP)) == (int)(FileProps.FIELDPROPS.FIELD_SS_USERSTAMP)) | ((systemFieldItem.Prop & (int)(FileProps.FIELDPROPS.FIELD_FILEEXTENTION)) == (int)(FileProps.FIELDPROPS.FIELD_FILEEXTENTION)) | ((systemFieldItem.Prop & (int)(FileProps.FIELDPROPS.FIELD_STASHPAGECOUNT)) == (int)(FileProps.FIELDPROPS.FIELD_STASHPAGECOUNT)) | ((systemFieldItem.Prop & (int)(FileProps.FIELDPROPS.FIELD_RETENTIONDATE)) == (int)(FileProps.FIELDPROPS.FIELD_RETENTIONDATE))).ToList();
                            // A system field the document does not name exactly gets a blank
                            // FeedField with pass set to "true". The value is filled further down
                            // by the flag handling.
                            foreach (Field systemItem in systemFields.ToList())
                            {
                                bool foundSystemItem = false;
                                foreach (FeedField doubleSystemItem in doc.Fields)
                                {
                                    if (doubleSystemItem.Name == systemItem.Name)
                                    {
                                        foundSystemItem = true;
                                        break;
                                    }
                                }

                                if (!foundSystemItem)
                                {
                                    FeedField systemField = new FeedField();
                                    systemField.FieldId = systemItem.ID.ToString();
                                    systemField.Name = systemItem.Name;
                                    systemField.pass = "true";
                                    systemField.value = "";
                                    systemFeedFields.Add(systemField);
                                }
                            }

                            // The added system fields are placed before the document's own fields.
                            // For example, a document with [Title] missing [Created, Ext] ends up
                            // as [Created, Ext, Title]. doc.Fields is replaced only when something
                            // was added.
                            if (systemFeedFields.Count > 0)
                            {
                                foreach (FeedField systemField in doc.Fields)
                                {
                                    systemFeedFields.Add(systemField);
                                }
                                doc.Fields = systemFeedFields.ToArray();
                            }

                            //validate doc fields and send to API for indexing
                            List<FieldItem> fields = new List<FieldItem>();
                            bool ignoreField = false;


                           


                            // addedFields records, by name, each field already turned into an
                            // index value; it is used to catch repeated names. bottomupmapped
                            // collects retention-date fields.
                            List<Field> addedFields = new List<Field>();
                            List<Field> bottomupmapped = new List<Field>();

                            ignoreField = ensureRequiredFields;

                            foreach (FeedField fieldItem in doc.Fields)
                            {
                                // Matches names case-insensitively against archive 0's fields and
                                // takes the first hit. A name with no match aborts the run. The
                                // FeedField's FieldId is then overwritten with the database id.
                                IEnumerable<Field> dbFieldMatches = archiveRootFields.Where(allFieldItem => allFieldItem.Name.ToLower() == fieldItem.Name.ToLower());
                                Field dbField = dbFieldMatches.FirstOrDefault();
                                if (dbField == null) { Console.WriteLine(DateTime.Now.ToString() + "\t" +"Field not found in the database. " + fieldItem.Name); throw new InvalidOperationException("Field not found in the database. " + fieldItem.Name); }
                                fieldItem.FieldId = dbField.ID.ToString();
                                IEnumerable<Field> sameNameAdded = addedFields.Where(docFieldItem => docFieldItem.Name == fieldItem.Name);
                                Field multiRowField = null;

                                //Fix for items being passed being added twice.
                                if (sameNameAdded.Count() > 0)
                                {
                                    // For a repeated name, a multirow field gets another index
                                    // value. For any other field, the earlier FieldItem's value is
                                    // replaced, so the last occurrence wins and no second item is
                                    // added.
                                    if ((sameNameAdded.First().Prop & (int)FileProps.FIELDPROPS.FIELD_MULTIROW) == (int)FileProps.FIELDPROPS.FIELD_MULTIROW) { multiRowField = sameNameAdded.FirstOrDefault(); }
                                    else
                                    {
                                        int existingIndex = fields.FindIndex(l => l.ID.ToString().Equals(fieldItem.FieldId));
                                        fields[existingIndex].VAL = fieldItem.value;
                                        continue;
                                    }
                                }


                                //next look for system fields
                                if ((dbField.Prop & (int)FileProps.FIELDPROPS.FIELD_TIMESTAMP) == (int)FileProps.FIELDPROPS.FIELD_TIMESTAMP)
                                {
                                    // These flag checks form one else-if chain, so a field with
                                    // several flags is handled only by the first one listed. A
                                    // blank timestamp becomes the current UTC time as
                                    // yyyy-MM-ddTHH:mm:ssZ.
                                    if (fieldItem.value.Trim() == "")
                                    {
                                        fieldItem.value = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                                    }
                                }
                                else if ((dbField.Prop & (int)FileProps.FIELDPROPS.FIELD_USERSTAMP) == (int)FileProps.FIELDPROPS.FIELD_USERSTAMP)
                                {
                                    if (fieldItem.value.Trim() == "")
                                    {
                                        fieldItem.value = "DirectConnect Import";
                                    }
                                }
                                else if ((dbField.Prop & (int)FileProps.FIELDPROPS.FIELD_SS_USERSTAMP) == (int)FileProps.FIELDPROPS.FIELD_SS_USERSTAMP)
                                {
                                    // For server-side user stamps the fill depends on the field
                                    // type. Type 1 gets the importer name and DB_DATETIME gets the
                                    // current UTC time. Other types keep the supplied value.
                                    switch (dbField.Type)
                                    {
                                        case 1:
                                            if (fieldItem.value.Trim() == "")
                                            {
                                                fieldItem.value = "DirectConnect Import";
                                            }
                                            break;
                                        case (int)FileProps.TYPENAMES.DB_DATETIME:
                                            if (fieldItem.value.Trim() == "")
                                            {
                                                fieldItem.value = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                                            }
                                            break;
                                        default: break;
                                    }
                                }
                                else if ((dbField.Prop & (int)FileProps.FIELDPROPS.FIELD_FILEEXTENTION) == (int)FileProps.FIELDPROPS.FIELD_FILEEXTENTION)
                                {
                                    if (fieldItem.value.Trim() == "")
                                    {
                                        // GetExtension includes the dot, so "scan.pdf" yields
                                        // ".pdf".
                                        fieldItem.value = Path.GetExtension(doc.DocFile.FileLoc);
                                    }
                                }
                                else if ((dbField.Prop & (int)FileProps.FIELDPROPS.FIELD_STASHPAGECOUNT) == (int)FileProps.FIELDPROPS.FIELD_STASHPAGECOUNT)
                                {
                                    // The page count is always set to "1", and any supplied value
                                    // is discarded.
                                    fieldItem.value = "1";
                                }
                                else if ((dbField.Prop & (int)FileProps.FIELDPROPS.FIELD_RETENTIONDATE) == (int)FileProps.FIELDPROPS.FIELD_RETENTIONDATE)
                                {
                                    // Retention-date fields keep their value and are also copied
                                    // into bottomupmapped.
                                    Field bottomup = new Field();
                                    bottomup.ID = dbField.ID;
                                    bottomup.Prop = dbField.Prop;
                                    bottomup.Name = dbField.Name;
                                    bottomupmapped.Add(bottomup);
                                }

                                //fill missing fields
                                if (string.IsNullOrEmpty(fieldItem.value.Trim()) && multiRowField == null)
                                {
                                    // A blank value is never indexed. A required field aborts the
                                    // run, and every other blank field is left out of the index
                                    // list. The exception is a repeated multirow field, which
                                    // skips this branch.
                                    if ((dbField.Prop & (int)FileProps.FIELDPROPS.FIELD_REQUIRED) == (int)FileProps.FIELDPROPS.FIELD_REQUIRED)
                                    {
                                        Console.WriteLine(DateTime.Now.ToString() + "\t" +"Required field is missing. Field " + fieldItem.Name);
                                        throw new InvalidDataException("Required field is missing. Field " + fieldItem.Name);
                                    }
                                    else if ((dbField.Prop & (int)FileProps.FIELDPROPS.FIELD_RETENTIONDATE) == (int)FileProps.FIELDPROPS.FIELD_RETENTIONDATE)
                                    {
                                        //this field is omitted
                                    }
                                    else
                                    {
                                        string status = "Field was empty and will be ignored.  Field name \"" + dbField.Name + "\"";
                                    }
                                }
                                else
                                {
                                    // From here the value is normalized by type. The FieldItem and
                                    // its matching Field record are appended together, so fields
                                    // and addedFields stay in step.
                                    FieldItem indexValue = new FieldItem();
                                    Field addedField = new Field();
                                    indexValue.ID = dbField.ID;
                                    addedField.ID = dbField.ID;
                                    addedField.Prop = dbField.Prop;
                                    addedField.Name = dbField.Name;
                                    addedField.Type = dbField.Type;

                                    if (dbField.Type == (int)FileProps.TYPENAMES.DB_DOUBLE)
                                    {
                                        if (!string.IsNullOrEmpty(fieldItem.value))
                                        {
                                            decimal amount;
                                            // TryParse uses the current culture's currency rules.
                                            // Under en-US, "$1,234.50" becomes "1234.50". Text
                                            // that does not parse passes through unchanged.
                                            if (decimal.TryParse(fieldItem.value, System.Globalization.NumberStyles.Currency, null, out amount))
                                            {
                                                fieldItem.value = amount.ToString();
                                            }
                                        }
                                    }
                                    if (dbField.Type == (int)FileProps.TYPENAMES.DB_DATETIME)
                                    {
                                        DateTime parsedDate;
                                        try
                                        {
                                            // Non-ASCII characters are removed first. The value
                                            // must then match one of the fixed formats under the
                                            // invariant culture, and on success it is rewritten as
                                            // UTC in yyyy-MM-ddTHH:mm:ssZ form.
                                            parsedDate = DateTime.ParseExact(System.Text.RegularExpressions.Regex.Replace(fieldItem.value, @"[^\u0000-\u007F]", string.Empty), nonAmbiguousDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
                                            fieldItem.value = parsedDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                                        }
                                        catch (FormatException ex)
                                        {
                                            // If the fixed formats fail and the field's mask
                                            // starts with d or M, the value must match that mask
                                            // under the current culture. Otherwise any date the
                                            // general parser accepts will do. Both fallbacks only
                                            // validate, so the original string, not the parsed
                                            // date, is what gets indexed.
                                            if (!string.IsNullOrEmpty(dbField.Mask) && ExactMask(dbField.Mask))
                                            {
                                                if (!DateTime.TryParseExact(Regex.Replace(fieldItem.value, @"[^\u0000-\u007F]", string.Empty), dbField.Mask, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsedDate))
                                                {
                                                    fieldItem.Error = "Date failed mask validation: " + fieldItem.value + ", mask: " + dbField.Mask;
                                                    Console.WriteLine(DateTime.Now.ToString() + "\t" +fieldItem.Error);
                                                    throw new InvalidCastException(fieldItem.Error, ex);
                                                }
                                            }
                                            else
                                            {
                                                if (!DateTime.TryParse(Regex.Replace(fieldItem.value, @"[^\u0000-\u007F]", string.Empty), out parsedDate))
                                                {
                                                    fieldItem.Error = "Invalild date: " + fieldItem.value;
                                                    Console.WriteLine(DateTime.Now.ToString() + "\t" +fieldItem.Error);
                                                    throw new InvalidCastException(fieldItem.Error, ex);
                                                }
                                            }
                                        }
                                    }


                                    //finaly assign fields before parent/child
                                    indexValue.VAL = fieldItem.value;

                                    addedFields.Add(addedField);
                                    fields.Add(indexValue);
                                }
                            }
                            //finally assign fields for indexing
                            List<FieldItem> lfields = fields;
                            // An empty field list is passed as null to the upload and index call.
                            if (lfields.Count == 0) { lfields = null; }

                            //upload document to archive
                            try { import.UploadArchiveDocument(DBId, archiveId, doc.DocFile.FileLoc, lfields); } catch (System.Exception ex) { doc.Error = "Unable to add document. " + ex.Message; Console.WriteLine(DateTime.Now.ToString() + "\t" +doc.Error); throw new InvalidOperationException("Unable to add document.", ex); }

                            //Remove file on successful upload
                            if (File.Exists(doc.DocFile.FileLoc))
                            {
                                // The source file is deleted only after a successful upload. If
                                // the deletion fails, the run is aborted even though the document
                                // is already stored.
                                try { File.Delete(doc.DocFile.FileLoc); } catch (System.Exception ex) { Console.WriteLine(DateTime.Now.ToString() + "\t" +"Source file could not be deleted. " + doc.DocFile.FileLoc + " " + ex.Message); throw new InvalidOperationException("Source file could not be deleted. " + doc.DocFile.FileLoc, ex); }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the mask has at least two characters and starts with "d" or "M"; the
        /// "dd" and "MM" checks are already covered by the single-letter ones. "dd/MM/yyyy" gives
        /// true, "yyyy-MM-dd" gives false, and a one-character "d" gives false because of the
        /// length guard.
        /// </summary>
        private bool ExactMask(string Mask)
        {
            return (Mask.Length > 1 && ((Mask.Substring(0, 2) == "dd") | (Mask.Substring(0, 1) == "d") | (Mask.Substring(0, 2) == "MM") | (Mask.Substring(0, 1) == "M")));
        }

        /// <summary>
        /// The mask's delimiter is '.' if the mask contains one after its first character,
        /// otherwise '-' under the same rule, otherwise '/'. Every '/', '.' or '-' in sDate is then
        /// replaced with it: under mask "dd.MM.yyyy", "a/b-c" becomes "a.b.c".
        /// </summary>
        private string ReplaceWithMaskDelimiter(string sDate, string Mask)
        {
            string convertedDate = sDate;
            string delimiterSearchPattern = "/";
            int charPos = Mask.IndexOf('.');
            if (charPos > 0)
            {
                delimiterSearchPattern = ".";
            }
            else
            {
                charPos = Mask.IndexOf('-');
                if (charPos > 0)
                {
                    delimiterSearchPattern = "-";
                }
            }

            convertedDate = Regex.Replace(sDate, @"[/.-]", delimiterSearchPattern);

            return convertedDate;
        }


        /// <summary>
        /// Picks the delimiter the same way ReplaceWithMaskDelimiter does. It returns true only
        /// when the first piece has four characters and "01/08/" plus that piece parses as a date.
        /// "12/5" gives false because its first piece is only two characters.
        /// </summary>
        private bool StartsWithYear(string Value)
        {
            bool result = false;

            if (!string.IsNullOrEmpty(Value))
            {
                char delimiter = '/';
                int charPos = Value.IndexOf('.');
                if (charPos > 0)
                {
                    delimiter = '.';
                }
                else
                {
                    charPos = Value.IndexOf('-');
                    if (charPos > 0)
                    {
                        delimiter = '-';
                    }
                }

                string[] dateArray = Value.Split(delimiter);
                if (dateArray != null)
                {
                    if (dateArray[0].Length == 4)
                    {
                        try
                        {
                            DateTime dt;
                            if (DateTime.TryParse(string.Format("01/08/{0}", dateArray[0]), out dt))
                            {
                                result = true;
                            }
                        }
                        catch { }
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Trims the value, then turns each listed punctuation mark and each character the OS
        /// forbids in file names into '_'. " a:b?c " becomes "a_b_c".
        /// </summary>
        private string ReplaceBadCharacters(string Value)
        {
            string result = Value.Trim();
            List<char> badCharacters = new List<char>();
            badCharacters.AddRange(new char[] { '&', ';', ',', ':', '|', '$', '%', '<', '>', '?', '"' });
            badCharacters.AddRange(Path.GetInvalidFileNameChars());

            foreach (char badCharacter in badCharacters)
            {
                result = result.Replace(badCharacter, '_');
            }
            return result;
        }

        /// <summary>
        /// ParseExact tries these formats in order. In them T and Z are literal characters, while
        /// zz and zzz accept a UTC offset such as +01 or +01:00. "u" is the universal sortable
        /// pattern.
        /// </summary>
        private static readonly string[] nonAmbiguousDateFormats = {
          "yyyyMMddTHHmmsszzz", "yyyyMMddTHHmmsszz", "yyyyMMddTHHmmssZ",
          "yyyy-MM-ddTHH:mm:ss.fffZ",
          "yyyy-MM-ddTHH:mm:sszzz", "yyyy-MM-ddTHH:mm:sszz", "yyyy-MM-ddTHH:mm:ssZ",
          "yyyyMMddTHHmmzzz", "yyyyMMddTHHmmzz", "yyyyMMddTHHmmZ",
          "yyyy-MM-ddTHH:mmzzz", "yyyy-MM-ddTHH:mmzz", "yyyy-MM-ddTHH:mmZ",
          "yyyyMMddTHHzzz", "yyyyMMddTHHzz", "yyyyMMddTHHZ",
          "yyyy-MM-ddTHHzzz", "yyyy-MM-ddTHHzz", "yyyy-MM-ddTHHZ",
          "u" };
    }
}
