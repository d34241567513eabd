/*
 * Applies a node's set and replace operations to one document's field record fetched from a remote
 * document API, writes the changed fields back, and logs an audit line for each change. Execute
 * builds the API clients from the process credentials and portal, loads the archive's field
 * definitions and the document's rows, and runs each operation as a plain set or a literal or
 * regex replacement on a single-value, multi-value or table (child) field. After the loop it
 * revalidates changed values, checks list-backed fields against their lists, revalidates table
 * rows when any were touched, and sends the changes in one update call. Validate converts date and
 * decimal text between stored and masked forms, GetFieldList and ExistOnList enforce list
 * membership, and replaceValue does the substitution. On failure the process status is set before
 * the exception is rethrown; on success the base SetField.Execute result is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Ixretix.ApiConnector;
using Ixretix.Objects;
using Ixretix.CaptureConnector;
using Ixretix.Validation;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Works on the inherited Operations directly against the stored document, and only after that
    /// succeeds defers to SetField.Execute for the return value.
    /// </summary>
    public class InitSetField : SetField
    {
        public InitSetField(string Key) : base(Key) { }

        /// <summary>
        /// Processor is read for credentials, portal and document IDs, and written to only when
        /// Process.Status is set on failure.
        /// </summary>
        public override string Execute(ref ProcessContainer Processor)
        {
            // Every exception raised below, including the validation and list checks, passes
            // through the catch blocks so the process status reflects the failure.
            try
            {
                #region Init
                //Init processor items
                var captureApi = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"],
                    Processor.Process.Username, Processor.Process.Password, false);

                // Determine the URL of the GlobalSearch service according to the portal configuration
                var portalConnection = captureApi.Requests.Portals.GetPortalConnectionInformation(Processor.GSPortalID);
                // All document, archive, list and update calls below go through this one client
                // built from the portal's connection information.
                var s9Api = new IxretixApi(portalConnection);

                string token = Processor.Process.LicenseToken;
                int databaseId = Processor.Process.SSDocument.SSDBID;
                int archiveId = Processor.Process.SSDocument.SSArchiveID;
                int documentId = Processor.Process.SSDocument.SSDocumentID;

                //Obtain a secure ID for editing.
                var secureId = s9Api.Requests.Documents.GetDocumentSecureID(databaseId, archiveId, documentId, token);
                // Field definitions for this archive; a field ID not found here is looked up again
                // through the database-wide GetAllFields before being treated as missing.
                var archiveFields = s9Api.Requests.Archives.GetArchiveFields(databaseId, archiveId, token);
                var documentData = s9Api.Requests.Documents.GetDocumentRecord(databaseId, archiveId, documentId, token, secureId, true);

                // An empty record aborts the run here, so later calls to fieldData.First() always
                // have a first row.
                if (!documentData.Any()) throw new Exception("Document record not found within GlobalSearch.");

                // One mutable list per returned row: the first list holds the ordinary and
                // multi-value fields and is the context for replacement tokens, and every list,
                // the first included, is scanned as a table row. Being lists, rows can be added
                // here and items appended to the first row.
                var fieldData =
                    documentData.Select(d => d.Fields.ToList()).ToList();
                #endregion

                // setCount and replaceCount feed only the summary line; createRows marks that
                // table rows were changed and must be revalidated and sent; changedItems holds the
                // non-table items to send; auditList is logged only after the update call returns.
                int setCount = 0, replaceCount = 0;
                var changedItems = new List<FieldItem>();
                bool createRows = false;
                var auditList = new List<string>();
                foreach (var operation in Operations)
                {
                    // Value and Match may contain replacement tokens, resolved against the process
                    // and the first row before use.
                    var setValue = operation.Value;
                    var matchValue = operation.Match;

                    if (ReplacementLogic.HasReplacements(setValue))
                        setValue = ReplacementLogic.Parse(setValue, Processor, fieldData.First());

                    // Match is only parsed for replace operations, since a plain set never reads
                    // it.
                    if (operation.Type != SetFieldOperationType.Set &&
                        ReplacementLogic.HasReplacements(matchValue))
                        matchValue = ReplacementLogic.Parse(matchValue, Processor, fieldData.First());

                    var isChild = false;

                    // When the field is not in this archive but still exists in the database, a
                    // set adds an empty item for it to the first row so the lookups below find it;
                    // a replace throws, because there is no stored value to match.
                    var currentField = archiveFields.FirstOrDefault(f => f.ID == operation.FieldId);
                    if (currentField == null)
                    {
                        var fields = s9Api.Requests.Databases.GetAllFields(databaseId, token);
                        currentField = fields.FirstOrDefault(f => f.ID == operation.FieldId);
                        if (currentField == null) 
                            throw new Exception($"The Field with ID \"{operation.FieldId}\" no longer exists. Please modify your workflow to remove this field or reference a new one.");
                        if (operation.Type == SetFieldOperationType.Set)
                            fieldData.First().Add(new FieldItem() { ID = operation.FieldId });
                        else throw new Exception($"The Field with ID \"{operation.FieldId}\" does not exist in this archive. Set Field replacements not allowed.");
                    }

                    // A positive Parent marks a table column, which is handled per row instead of
                    // on the first row.
                    if (currentField.Parent > 0) isChild = true;
                    if (operation.Type == SetFieldOperationType.Set)
                    {
                        // setValue becomes the stored form (ISO date or unmasked decimal) that is
                        // written; itemValueDesc is the masked form used only in the audit text.
                        setValue = Validate(currentField, setValue, false);

                        var itemValueDesc = Validate(currentField, setValue, true);

                        if (isChild)
                        {

                            // Cleared once the last row's empty cell has been filled; otherwise a
                            // new row is appended below.
                            var canCreate = true;

                            //Get IDs of child columns
                            var colIds = archiveFields.Where(f => f.Parent > 0).Select(f => f.ID).Concat(new[] { operation.FieldId });




                            //find the child items in data.
                            //For now we will just use last child items in the list and ignore duplicates.
                            for (var i = fieldData.Count() - 1; i >= 0; i--)
                            {
                                // Only the last row is acted on: if its cell for this column is
                                // empty it is filled, otherwise a new row is made. With rows
                                // [first, r1] where r1's cell holds "A", a set of "B" appends a
                                // third row instead of overwriting "A".
                                var colItems = fieldData[i].Where(d => colIds.Contains(d.ID));
                                if (i == fieldData.Count() - 1)
                                {
                                    var setItem = colItems.FirstOrDefault(d => d.ID == operation.FieldId);
                                    // setItem is null if the last row has no item for this column;
                                    // a new row is then created below.
                                    if (setItem != null && string.IsNullOrEmpty(setItem.VAL))
                                    {
                                        auditList.Add(
                                            $"Set \"{itemValueDesc}\" to tablefield {currentField.Name}");
                                        setItem.VAL = setValue;

                                        setCount++;
                                        createRows = true;
                                        canCreate = false;

                                    }
                                }

                            }

                            if (canCreate)
                            {
                                // The new row is a deep copy of the first row made by a JSON round
                                // trip, so its items are separate objects from the first row's.
                                var newList =
                                    JsonConvert.DeserializeObject<List<FieldItem>>(
                                        JsonConvert.SerializeObject(fieldData.First()));

                                // In the copy, every table column is blanked except the target,
                                // which takes setValue; fields that are not table columns keep the
                                // first row's values.
                                var cleanItems = newList.Where(c => colIds.Contains(c.ID));

                                foreach (var item in cleanItems)
                                {
                                    item.VAL = item.ID == operation.FieldId ? setValue : string.Empty;

                                }

                                // The appended row becomes the last row, so a later set on another
                                // column of the same table in this run fills that row's empty cell
                                // (when the first row had an item for that column) instead of
                                // creating another row.
                                fieldData.Add(newList);

                                setCount++;
                                createRows = true;
                                auditList.Add(
                                    $"Created new row. Set \"{itemValueDesc}\" to tablefield {currentField.Name}");
                            }
                        }
                        else if ((currentField.Prop & (int)FolderFieldProperty.Multivalue) == (int)FolderFieldProperty.Multivalue)
                        {
                            //Multi Value
                            var item = fieldData.First().FirstOrDefault(f => f.ID == operation.FieldId);
                            // A set on a multi-value field appends a value; only an empty setValue
                            // clears the whole list.
                            var vals = item.MVAL;
                            if (string.IsNullOrEmpty(setValue))
                            {
                                auditList.Add(
                               $"Cleared {currentField.Name} field");
                        vals.Clear();
                            }
                            else
                            {
                                auditList.Add(
                               $"Set new value \"{itemValueDesc}\" to {currentField.Name}");
                        vals.Add(setValue);
                            }
                            // The Contains check keeps an item from being sent twice when several
                            // operations touch the same field.
                            if (!changedItems.Contains(item)) changedItems.Add(item);
                            setCount++;

                        }
                        else
                        {
                            // A set on a single-value field overwrites the value on the first row.
                            var item = fieldData.First().FirstOrDefault(f => f.ID == operation.FieldId);
                            item.VAL = setValue;
                            setCount++;

                            auditList.Add(
                                $"Set \"{itemValueDesc}\" to {currentField.Name}");
                            if (!changedItems.Contains(item)) changedItems.Add(item);

                        }
                    }
                    else
                    {

                        if (isChild)
                        {

                            // Unlike the set branch, the target ID is not added here; a replace on
                            // a field missing from the archive has already thrown above.
                            var colIds = archiveFields.Where(f => f.Parent > 0).Select(f => f.ID);
                            var notFounds = "";
                            var replacedCount = 0;
                            // Every row is scanned, so a replacement can change the same column in
                            // several rows.
                            foreach (var dataRow in fieldData)
                            {
                                var cleanRows = dataRow.Where(d => colIds.Contains(d.ID));
                                var doc = cleanRows.FirstOrDefault(c => c.ID == operation.FieldId);

                                // Empty or missing cells are skipped silently; they are neither
                                // replaced nor listed as misses.
                                if (doc == null || string.IsNullOrEmpty(doc.VAL)) 
                                {
                                    continue;
                                }
                                // Matching is done on the masked form, so the match text applies
                                // to the value as it is displayed, not as it is stored.
                                var regDoc = Validate(currentField, doc.VAL, true);
                                var newValue = replaceValue(regDoc, matchValue, setValue, operation.Type == SetFieldOperationType.RegexSet);
                                // An unchanged value counts as a miss and is collected for one
                                // summary audit line instead of one line per row.
                                if (regDoc != newValue)
                                {
                                    //should we validate the new value too?
                                    //we will assume so.
                                    newValue = Validate(currentField, newValue);
                                    var newDoc = Validate(currentField, newValue, true);
                                    auditList.Add(
                                        $"Replaced \"{matchValue}\" in value \"{regDoc}\". Set \"{newDoc}\" to tablefield {currentField.Name}");
                                    doc.VAL = newValue;
                                    replaceCount++;
                                    replacedCount++;
                                    createRows = true;
                                }
                                else
                                {
                                    notFounds += $" \"{regDoc}\",";
                                }
                            }

                            if (notFounds.Length > 0)
                            {
                                // Each miss was appended as ` "value",`, so only the final comma
                                // needs removing.
                                notFounds = notFounds.TrimEnd(',');
                                //trim trailing comma
                                var addline =
                                    $"Found no match of \"{matchValue}\" in the following table field values at {currentField.Name}:{notFounds}.";
                                // The extra sentence marks that no row in the table matched at
                                // all.
                                if (replacedCount == 0) addline += " No replacement made.";
                                auditList.Add(addline);
                            }

                        }
                        else if ((currentField.Prop & (int)FolderFieldProperty.Multivalue) == (int)FolderFieldProperty.Multivalue)
                        {
                            //Multi Value
                            var item = fieldData.First().FirstOrDefault(f => f.ID == operation.FieldId);
                            var vals = item.MVAL;
                            var missesFound = "";
                            var count = 0;
                            for (int i = 0; i < vals.Count(); i++)
                            {
                                // Empty entries are skipped, and so are neither replaced nor
                                // reported as misses.
                                if (string.IsNullOrEmpty(vals[i])) continue;
                                var regVal = Validate(currentField, vals[i], true);
                                var newVal = replaceValue(regVal, matchValue, setValue, operation.Type == SetFieldOperationType.RegexSet);
                                if (regVal != newVal)
                                {
                                    //replaced
                                    if (string.IsNullOrEmpty(newVal))
                                    {
                                        // A replacement that leaves an empty string removes the
                                        // entry, and i steps back so the element that shifts into
                                        // this index is still checked. For ["a","b"] with match
                                        // "a" and replacement "", "a" is removed and "b" is then
                                        // checked at index 0.
                                        vals.RemoveAt(i);
                                        i--;
                                        auditList.Add(
                                           $"Replaced \"{matchValue}\" in value \"{regVal}\". Deleted empty value in {currentField.Name}");
                                    }
                                    else
                                    {

                                        newVal = Validate(currentField, newVal);
                                        var newFinalVal = Validate(currentField, newVal, true);
                                        auditList.Add(
                                        $"Replaced \"{matchValue}\" in value \"{regVal}\". Set \"{newFinalVal}\" to {currentField.Name}");
                                        vals[i] = newVal;
                                    }
                                    replaceCount++;
                                    count++;
                                    if (!changedItems.Contains(item)) changedItems.Add(item);
                                }
                                else
                                {
                                    missesFound += $" \"{regVal}\",";
                                }
                            }
                            if (missesFound.Length > 0)
                            {
                                missesFound = missesFound.TrimEnd(',');
                                //trim trailing comma
                                var addline =
                                   $"Found no match of \"{matchValue}\" in the following values at {currentField.Name}:{missesFound}.";
                                if (count == 0) addline += " No replacement made.";
                                auditList.Add(addline);
                            }

                        }
                        else
                        {
                            var item = fieldData.First().FirstOrDefault(f => f.ID == operation.FieldId);
                            // The stored value is converted to its masked form before matching,
                            // the same as in the table and multi-value branches.
                            var regValue = Validate(currentField, item.VAL, true);
                            var newValue = replaceValue(regValue, matchValue, setValue, operation.Type == SetFieldOperationType.RegexSet);

                            // A single-value field always adds exactly one audit line, whether or
                            // not the match was found.
                            if (regValue != newValue)
                            {
                                //validate it too, assuming so
                                newValue = Validate(currentField, newValue);
                                var newFinalVal = Validate(currentField, newValue, true);
                                auditList.Add(
                                    $"Replaced \"{matchValue}\" in value \"{regValue}\". Set \"{newFinalVal
                                        }\" to {currentField.Name}");
                                item.VAL = newValue;

                                replaceCount++;
                                if (!changedItems.Contains(item)) changedItems.Add(item);
                            }
                            else
                            {

                                auditList.Add(
                                    $"Found no match of \"{matchValue}\" in \"{regValue}\" at {currentField.Name}. No replacement made.");
                            }


                        }

                    }
                }

                //Now we validate again since the controller misses values and decimals

                //This also validates list values.
                //We assume if we have a set, that any other fields also need to be
                //validated because the controller will not validate some values.
                foreach (var item in changedItems)
                {
                    // changedItems holds only first-row items: single-value and multi-value fields
                    // changed by a set or a replace.
                    var itemField = archiveFields.FirstOrDefault(f => f.ID == item.ID);
                    if (itemField == null)
                    {
                        var fields = s9Api.Requests.Databases.GetAllFields(databaseId, token);
                        itemField = fields.FirstOrDefault(f => f.ID == item.ID);
                        if (itemField == null) 
                            throw new Exception($"The Field with ID \"{item.ID}\" no longer exists. Please modify your archive to remove this field or reference a new one.");
                    }
                    if ((itemField.Prop & (int)FolderFieldProperty.Multivalue) == (int)FolderFieldProperty.Multivalue)
                    {
                        for (int i = 0; i < item.MVAL.Count(); i++)
                        {
                            // throwEx is true here, so an invalid date or decimal now aborts the
                            // whole run before anything is written.
                            item.MVAL[i] = Validate(itemField, item.MVAL[i], false, throwEx: true);
                            // The 64 bit is the same flag GetFieldList checks before loading a
                            // list; each value of such a field must be found in that list.
                            if ((itemField.Prop & 64) == 64)
                            {
                                var cleanListValue = Validate(itemField, item.MVAL[i], true);
                                var list = GetFieldList(fieldData.First(), itemField, ref s9Api, databaseId, token);
                                ExistOnList(list, itemField, cleanListValue);
                            }

                        }
                    }
                    else if ((itemField.Prop & 64) == 64)
                    {
                        // The list check uses the masked form, and the list is resolved from the
                        // first row's current values.
                        var cleanVal = Validate(itemField, item.VAL, true, throwEx: true);
                        var list = GetFieldList(fieldData.First(), itemField, ref s9Api, databaseId, token);
                        ExistOnList(list, itemField, cleanVal);

                        // Fields whose own list is keyed on this one are rechecked, because
                        // changing this value can put their unchanged values off their lists.
                        if (itemField.List > 0 || itemField.ListF1 > 0)
                        {
                            //check for child dependencies
                            var cleanDependables =
                                            archiveFields.Where(f => f.Parent <= 0 && (f.ListF1 > 0 || f.ListF2 > 0) && (f.ListF1 == itemField.List || f.ListF2 == itemField.ListF1));
                            foreach (var dependable in cleanDependables)
                            {
                                // Changed dependents are skipped here because they get their own
                                // check in this loop.
                                if (changedItems.Exists(d => d.ID == dependable.ID)) continue;
                                var checkDepItem = fieldData.First().FirstOrDefault(d => d.ID == dependable.ID);
                                // A dependent item that has an ID but an empty value has nothing
                                // to check.
                                if (checkDepItem.ID > 0 && string.IsNullOrEmpty(checkDepItem.VAL)) continue;
                                var cleanDepVal = Validate(dependable, checkDepItem.VAL, true);
                                var depList = GetFieldList(fieldData.First(), dependable, ref s9Api, databaseId, token);
                                ExistOnList(depList, dependable, cleanDepVal);
                            }
                        }

                    }
                    else if (!string.IsNullOrEmpty(item.VAL))
                    {

                        // The result is discarded; the call exists only so an invalid date or
                        // decimal throws.
                        Validate(itemField, item.VAL, true, throwEx: true);

                    }
                }

                // Collects every table-column item from every row once rows have been created or
                // changed.
                var csItems = new List<FieldItem>();



                if (createRows)
                {

                    foreach (var itemCollection in fieldData)
                    {
                        // changedItems come first in the concatenation, so when a changed item and
                        // a row item share an ID the changed one wins. If changed field 5 holds
                        // "X" and the row's field 5 holds "Y", "X" is used as the context for
                        // resolving dynamic lists.
                        var finalCollection = changedItems.Concat(itemCollection).GroupBy(d => d.ID).Select(d => d.First()).ToList();



                        foreach (var item in itemCollection)
                        {
                            var itemField = archiveFields.FirstOrDefault(f => f.ID == item.ID);
                            if (itemField == null)
                            {
                                var fields = s9Api.Requests.Databases.GetAllFields(databaseId, token);
                                itemField = fields.FirstOrDefault(f => f.ID == item.ID);
                                if (itemField == null) 
                                    throw new Exception($"The Field with ID \"{item.ID}\" no longer exists. Please modify your archive to remove this field or reference a new one.");
                            }
                            // Only table columns are revalidated and sent here; ordinary fields on
                            // the row were already handled through changedItems.
                            if (itemField.Parent > 0)
                            {
                                // Table cells are normalised to the stored form and rejected if
                                // invalid before being sent.
                                item.VAL = Validate(itemField, item.VAL, false, throwEx: true);

                                if ((itemField.Prop & 64) == 64)
                                {

                                    var cleanListValue = Validate(itemField, item.VAL, true);
                                    var list = GetFieldList(finalCollection, itemField, ref s9Api, databaseId, token);
                                    ExistOnList(list, itemField, cleanListValue);
                                }


                                csItems.Add(item);
                            }
                        }
                    }
                }

                // Table items from all rows go into the same single update as the ordinary fields.
                changedItems =
                    changedItems.Concat(csItems).ToList();


                // No update call is made when nothing was set or replaced.
                if (changedItems.Count > 0)
                    s9Api.Requests.Documents.UpdateDocumentData(databaseId, archiveId, documentId, changedItems, token, secureId);

                // Audit lines are only logged after the update call has returned, so a failed run
                // logs none of them.
                if (auditList.Count > 0)
                {
                    foreach (var item in auditList)
                    {
                        this.OnLogHistory(new AuditArgs(Title, Category, item, Processor.Process.Status,
                            Processor.Process.ID, (Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""), false));
                    }
                }

                // Singular or plural wording follows the counts. With setCount 1 and replaceCount
                // 3 the line reads "Successfully set 1 field value and performed 3 replacements
                // across N Set Field operations."
                var actions = new List<string>();
                if (setCount > 0) 
                    actions.Add($"set {setCount} field value{(setCount == 1 ? "" : "s")}");
                if (replaceCount > 0) 
                    actions.Add($"performed {replaceCount} replacement{(replaceCount == 1 ? "" : "s")}");
                var descLine = setCount <= 0 && replaceCount <= 0 
                    ? $"Nothing was set or replaced across {Operations.Count()} Set Field operations."
                    : $"Successfully {string.Join(" and ", actions)} across {Operations.Count()} Set Field operations.";
                this.OnLogHistory(new AuditArgs(Title, Category, descLine, Processor.Process.Status,
                    Processor.Process.ID, (Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""), false));

            }
            catch (LicenseExpiredException)
            {
                // The license status is kept apart from general failure, and the exception is
                // rethrown unchanged.
                Processor.Process.Status = ProcessingStatus.License;
                throw;
            }
            catch (Exception ex)
            {
                // Every other failure marks the process as failed before the exception is
                // rethrown.
                Processor.Process.Status = ProcessingStatus.Fail;
                throw ex;
            }





            // Reached only when the try block completes without throwing.
            return base.Execute(ref Processor);
        }

        /// <summary>
        /// Converts dates and decimals to the masked form or to the stored form (ISO date, unmasked
        /// decimal); any other field type, and a null or empty value, comes back unchanged. When
        /// the value is invalid, it is returned unchanged unless throwEx is set.
        /// </summary>
        private string Validate(Field field, string value, bool returnAsMasked = false, bool? dateAllowDefault = true, bool throwEx = false)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            if (field.Type == (int)FieldType.Date)
            {
                // With no value given, the default date is allowed only when the field has no
                // mask.
                if (!dateAllowDefault.HasValue) dateAllowDefault = string.IsNullOrEmpty(field.Mask);

                var validation = Dates.Validate(value, field.Mask, dateAllowDefault.Value);

                if (validation.Valid)
                {

                    // A year before 1753 always throws, even when throwEx is false.
                    if (DateTime.Parse(validation.Iso).Year < 1753)
                        throw new Exception($"\"{value}\" contains an invalid date year for field of field Id \"{field.ID}\"");

                    return returnAsMasked ? validation.Masked : validation.Iso;
                }
                return throwEx ? throw new Exception($"\"{value}\" is not a valid date for field of field Id \"{field.ID}\"") : value;
            }
            if (field.Type == (int)FieldType.Decimal)
            {
                // An invalid decimal mask stops the conversion before any parsing is attempted.
                if (!string.IsNullOrEmpty(field.Mask) && !Decimals.IsValidDecimalMask(field.Mask))
                    return throwEx ? throw new Exception($"The Field with ID \"{field.ID}\" contains an invalid mask") : value;



                var validation = Decimals.ValidateDecimal(value, field.Mask);

                if (validation.Valid)
                    return returnAsMasked ? validation.Masked : validation.Unmasked;

                return throwEx ? throw new Exception($"\"{value}\" is not a valid decimal for field of field Id \"{field.ID}\"") : value;
            }

            return value;

        }
        /// <summary>
        /// Throws unless the value is found in the list; an empty value always passes, while an
        /// empty list rejects every non-empty value.
        /// </summary>
        private void ExistOnList(List fieldList, Field field, string value, bool allowEmpty = true)
        {
            if (string.IsNullOrEmpty(value)) return;

            var listItemExists = false;

            if (fieldList.Items.Count > 0)
            {

                foreach (var item in fieldList.Items)
                {
                    // Both the entry and the value are converted to the masked form, so they are
                    // compared in the same display format instead of as raw text.
                    var inList = Validate(field, item, true);
                    var inValue = Validate(field, value, true);
                    if (inList == inValue)
                    {
                        listItemExists = true;
                        break;
                    }
                }
            }

            if (!listItemExists)
                throw new Exception($"The Field list with ID \"{field.ID}\" does not contain \"{value}\".");
        }

        #region Helpers
        /// <summary>
        /// The regex form treats match as a pattern and replacement as a substitution string; the
        /// literal form replaces every occurrence case-sensitively. A literal "a" replaced by "x"
        /// in "a-b-a" gives "x-b-x".
        /// </summary>
        private string replaceValue(string value, string match, string replacement, bool regex)
            => regex ? Regex.Replace(value, match, replacement) : value.Replace(match, replacement);

        /// <summary>
        /// Returns an empty List when the field lacks the 64 bit; otherwise it loads a fixed list
        /// or a dynamic one and throws if neither is found.
        /// </summary>
        static List GetFieldList(List<FieldItem> fieldDataItems, Field field, ref IxretixApi s9Api, int databaseId, string token)
        {

            var list = new List();
            if ((field.Prop & 64) == 64)
            {
                // A fixed list ID takes precedence over the dynamic list keys.
                if (field.List > 0)
                {
                    list = s9Api.Requests.Lists.GetList(databaseId, field.List, token);
                }
                else if (field.ListF1 > 0 || field.ListF2 > 0)
                {
                    // The dynamic list is keyed on the current values of the ListF1 and ListF2
                    // fields in the given items; a missing item or null value is sent as an empty
                    // string.
                    var f1Item = fieldDataItems.FirstOrDefault(f => f.ID == field.ListF1);
                    var f2Item = fieldDataItems.FirstOrDefault(f => f.ID == field.ListF2);

                    var f1Value = (f1Item != null && f1Item.VAL != null) ? f1Item.VAL : "";
                    var f2Value = (field.ListF2 > 0 && f2Item != null && f2Item.VAL != null) ? f2Item.VAL : "";
                    list = s9Api.Requests.Lists.GetDynamicList(databaseId, field.ID, f1Value, f2Value, token);
                }
                // A null result or a list ID of 0 means no list was found, and the check cannot
                // continue.
                if (list == null || list.ID == 0) throw new Exception($"List for field {field.ID} could not be found.");
            }

            return list;
        }
        #endregion

    }
}
