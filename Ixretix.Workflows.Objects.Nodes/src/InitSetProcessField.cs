/*
 * Applies a node's list of set and replace operations to a workflow process's fields, then
 * validates and audits the result. Execute works on a JSON round-trip copy of the process and
 * resolves each operation's field definition through the capture API connector. It routes values
 * through ParseValue and replaceValue, and only assigns the copy back to the container once every
 * operation has succeeded. History entries are collected during the loop and written after the
 * swap, followed by system field updates, optional data type validation, a summary entry and the
 * base node's Execute.
 */
using Ixretix.CaptureConnector;
using Ixretix.Objects;
using Ixretix.Validation;
using static Ixretix.Validation.Dates;
using static Ixretix.Validation.Decimals;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Workflow node whose Execute applies each entry of the inherited Operations list in order
    /// before handing control to the base SetProcessField execution.
    /// </summary>
    public class InitSetProcessField : SetProcessField
    {
        /// <summary>
        /// Passes the node key straight to the base constructor; no extra state is set up here.
        /// </summary>
        public InitSetProcessField(string Key) : base(Key)
        {
        }

        public override string Execute(ref ProcessContainer Processor)
        {
            //Make a copy of the incoming process just so we can find safe values to verify our calculations to be applied to the workflows.Process object in case of error
            Process copy = JsonConvert.DeserializeObject<Process>(JsonConvert.SerializeObject(Processor.Process));
            // The credentials and license token are assigned from the original process after the
            // JSON round trip, so the copy carries the same values the original holds.
            copy.Username = Processor.Process.Username;
            copy.Password = Processor.Process.Password;
            copy.LicenseToken = Processor.Process.LicenseToken;

            string capi = ConfigurationManager.AppSettings["CaptureApi"];
            // Initialize processes authenticate with the process username and password, while all
            // other process types use the service name, thread token and UID.
            CaptureApi capiConnector = Processor.Process.ProcessType == Process.ProcessTypes.Initialize ? new CaptureApi(capi, Processor.Process.Username, Processor.Process.Password, false) : new CaptureApi(capi, Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID, false);

            string ThreadToken = Processor.Process.ThreadToken;
            int setsPerformed = 0, replacementsPerformed = 0;
            List<string> historyLogs = new List<string>();

            foreach (var operation in Operations)
            {
                string value = operation.Value, match = operation.Match;
                // Replacement tokens are resolved against a container wrapping the copy, so an
                // operation can see values written by earlier operations in the same loop.
                ProcessContainer pc = new ProcessContainer(copy, Processor.OCRLoader, Processor.ServiceName, Processor.UID, Processor.GSPortalID);
                if (ReplacementLogic.HasReplacements(value)) value = ReplacementLogic.Parse(value, pc);

                // Set operations never read match, so its tokens are only resolved for the replace
                // types.
                if (operation.Type != SetFieldOperationType.Set && ReplacementLogic.HasReplacements(match)) match = ReplacementLogic.Parse(match, pc);

                // Button properties are excluded. If no property matches, processField is null and
                // dereferencing it inside the try below lands in the same "no longer exists"
                // exception.
                var processField = copy.Properties.FirstOrDefault(p => p.ID == operation.FieldId && p.Type != PropertyType.Button);


                AdminField field;
                try
                {
                    field = processField.SourceType == Property.PropertySourceType.Field ? capiConnector.Requests.Field.GetField(processField.FieldID, 1) : capiConnector.Requests.SSAPI.GetField(processField.PortalID, processField.DBID, processField.FieldID,ThreadToken);
                    // A null definition is turned into an exception so it is reported the same way
                    // as a failed lookup. Any error here discards the original exception and,
                    // since the swap has not happened yet, leaves Processor.Process untouched.
                    if (field == null)
                        throw new Exception();
                }
                catch
                {
                    throw new Exception($"Process field {operation.FieldId} refers to a field that no longer exists. Please modify your workflow to remove this field or reference a new one.");
                }

                if (operation.Type == SetFieldOperationType.Set)
                {
                    // The stored value is the normalised ISO or unmasked form, while the history
                    // text re-parses it into the masked form for display.
                    value = ParseValue(field, value);
                    if(field.MultiValue)
                    {

                        if (processField.MValue == null)
                            processField.MValue = new List<FieldValue>();

                        // An empty value clears the whole multi-value list, while a non-empty
                        // value is appended rather than replacing existing entries.
                        if (string.IsNullOrEmpty(value))
                        {
                            processField.MValue.Clear();
                            historyLogs.Add($"Cleared {processField.Name} field");
                        }
                        else
                        {
                            processField.MValue.Add(new FieldValue(value, 100));
                            historyLogs.Add($"Set new value \"{ParseValue(field, value, true)}\" to {processField.Name}");
                        }


                    }
                    else
                    {
                        // Coordinates are only cleared and confidence reset when the value
                        // actually changes, though setsPerformed below counts the operation either
                        // way.
                        if (processField.Value != value)
                        {
                            FieldLogic.ClearCoordinates(processField);
                            processField.Value = value;
                            processField.Confidence = 100;
                            historyLogs.Add($"Set \"{ParseValue(field, value, true)}\" to {processField.Name}");
                        }
                            
                    }

                        
                    setsPerformed++;
                }
                else
                {
                    // Both replace types land here; only ReplaceRegex treats match as a pattern.
                    if (field.MultiValue)
                    {

                        if (processField.MValue == null)
                            processField.MValue = new List<FieldValue>();

                        string unmatched = "";
                        int matches = 0;
                        List<FieldValue> newVals = new List<FieldValue>();
                        // The list is rebuilt into newVals. Entries with empty values are skipped
                        // and dropped, as are entries a replacement empties. For example, values
                        // "ab" and "cd" with match "a" and an empty replacement keep "b", count
                        // one match and log "cd" as unmatched.
                        foreach (var fieldValue in processField.MValue)
                        {
                            if (string.IsNullOrEmpty(fieldValue.Value))
                                continue;

                            // Matching runs on the masked form, so a match string is written as
                            // the value is displayed rather than in its ISO or unmasked storage
                            // form.
                            string _val = ParseValue(field, fieldValue.Value, true);
                            string newVal = replaceValue(_val, match, value, operation.Type == SetFieldOperationType.ReplaceRegex);

                            //if replacement logic did in fact result in a change to the value
                            if (newVal != _val)
                            {
                                if (string.IsNullOrEmpty(newVal))
                                {
                                    historyLogs.Add($"Replaced \"{match}\" in value \"{_val}\". Deleted empty value in {processField.Name}");
                                }
                                else
                                {
                                    newVal = ParseValue(field, newVal);
                                    historyLogs.Add($"Replaced \"{match}\" in value \"{_val}\". Set \"{ParseValue(field, newVal, true)}\" to {processField.Name}");

                                    fieldValue.Top = 0;
                                    fieldValue.Bottom = 0;
                                    fieldValue.Left = 0;
                                    fieldValue.Right = 0;
                                    fieldValue.Value = newVal;
                                    fieldValue.Confidence = 100;
                                    newVals.Add(fieldValue);
                                }
                                
                                replacementsPerformed++;
                                matches++;
                            }
                            else
                            {
                                newVals.Add(fieldValue);
                                unmatched += $" \"{_val}\",";
                            }

                        }

                        processField.MValue = newVals;

                        // unmatched holds entries like ` "cd",`. The trailing comma is trimmed,
                        // and the "No replacement made" suffix is added only when no value in the
                        // field matched.
                        if(unmatched.Length > 0)
                        {
                            unmatched = unmatched.TrimEnd(',');
                            string err = $"Found no match of \"{match}\" in the following values at {field.Name}:{unmatched}.";
                                if (matches == 0) err += " No replacement made.";
                            historyLogs.Add(err);
                        }

                    }
                    else if (!string.IsNullOrEmpty(processField.Value))
                    {
                        string processVal = ParseValue(field, processField.Value, true);
                        string newVal = replaceValue(processVal, match, value, operation.Type == SetFieldOperationType.ReplaceRegex);
                        if (newVal != processVal)
                        {
                            newVal = ParseValue(field, newVal);
                            historyLogs.Add($"Replaced \"{match}\" in value \"{processVal}\". Set \"{ParseValue(field, newVal, true)}\" to {processField.Name}");
                            FieldLogic.ClearCoordinates(processField);
                            processField.Value = newVal;
                            processField.Confidence = 100;
                            replacementsPerformed++;
                        }
                        else
                            historyLogs.Add($"Found no match of \"{match}\" in \"{processVal}\" at {field.Name}. No replacement made.");
                    }
                }
            }

            // The copy becomes the live process only here, after every operation has succeeded.
            Processor.Process = copy;

            if(historyLogs.Count > 0)
                foreach(var log in historyLogs)
                    OnLogHistory(new AuditArgs(Title, Category, log, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));


            SystemFields.UpdateSystemFields(Processor, SystemFields.SystemFieldTypes.ProcessFields);

            // InvalidFields returns a message describing invalid fields. It is thrown only when
            // DataTypeValidation is on, and by then the copy is already live and its history has
            // been logged.
            string str = FieldLogic.InvalidFields(Processor.ServiceName, Processor.Process, Processor.UID, this, true);
            if (!string.IsNullOrEmpty(str) && DataTypeValidation)
                throw new Exception(str);

            List<string> messages = new List<string>();
            if(setsPerformed > 0)
                messages.Add($"set { setsPerformed} process field value{(setsPerformed == 1 ? "" : "s")}");

            if (replacementsPerformed > 0)
                messages.Add($"performed { replacementsPerformed} replacement{(replacementsPerformed == 1 ? "" : "s")}");

            // With 2 sets, 1 replacement and 4 operations this yields "Successfully set 2 process
            // field values and performed 1 replacement across 4 Set Process Field operations."
            string msg = (setsPerformed > 0 || replacementsPerformed > 0) ? $"Successfully {string.Join(" and ", messages)} across {Operations.Count()} Set Process Field operations." : $"Nothing was set or replaced across {Operations.Count()} Set Process Field operations.";

            OnLogHistory(new AuditArgs(Title, Category, msg, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name:""));

            // The base execution runs last, so it sees the updated process and system fields.
            string result = base.Execute(ref Processor);
            return result;
        }

        /// <summary>
        /// Ensures the proper input such as dates and numbers have been converted to their ISO equivalents for proper querying against the capture engine methods.
        /// </summary>
        private string ParseValue(AdminField field, string value, bool returnAsMasked = false)
        {
            // Null or empty input is returned unchanged. Date and Decimal fields are validated
            // against the field's format, and any other field type passes through as given.
            if (string.IsNullOrEmpty(value))
                return value;
            else if (field.Type == "Date")
            {
                // A date that fails validation is returned as given, so invalid input is stored
                // unnormalised rather than rejected here.
                DateValidation val = Dates.Validate(value, field.Format, true);
                if (val.Valid)
                    return returnAsMasked ? val.Masked : val.Iso;
                else
                    return value;
            }
            else if (field.Type == "Decimal")
            {

                // A decimal that fails validation is likewise returned unchanged; valid input
                // yields either the masked form or the unmasked form.
                DecimalValidation val = Decimals.ValidateDecimal(value, field.Format, false);
                if (val.Valid)
                    return returnAsMasked ? val.Masked : val.Unmasked;
                else
                    return value;
            }
            else
                return value;
        }

        /// <summary>
        /// Replace the old value with the new one or use regex to replace a pattern if one was provided and these options were requested.
        /// </summary>
        private string replaceValue(string value, string match, string replacement, bool regex)
        {
            // Both modes replace every occurrence. In regex mode match is a .NET pattern and the
            // replacement may reference groups such as $1, while plain mode does a literal,
            // case-sensitive substring replace.
            return regex ? Regex.Replace(value, match, replacement) : value.Replace(match, replacement);
        }
    }
}
