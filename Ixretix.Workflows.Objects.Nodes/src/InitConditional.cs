/*
 * Evaluates a workflow node's list of conditions against the current process and returns the key
 * of the edge to follow. Execute works on a JSON copy of the conditions and fills in any
 * replacement values. Each condition's values come from a document field, a process property or a
 * saved search run through the document API. The value comparisons go through the two Evaluate
 * overloads. Conditions combine with AND and stop at the first false one. The chosen edge is
 * returned at once and is also queued as a post operation that stores it in the previous-edge
 * system property.
 */
using Newtonsoft.Json;
using Ixretix;
using Ixretix.ApiConnector;
using Ixretix.Objects;
using Ixretix.Validation;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Conditional node that starts a check: Execute is its only entry point, and the Evaluate
    /// overloads hold the type-aware comparison rules.
    /// </summary>
    public class InitConditional : Conditional
	{
        public InitConditional(string Key)
			: base(Key)
        {
        }

        #region Methods

        /// <summary>
        /// Returns TrueEdge or FalseEdge, mapping null to an empty string. The process status is
        /// set to failed or license-invalid before any exception leaves a document or search
        /// condition, and a failed global-property condition also marks the status failed.
        /// </summary>
        public override string Execute(ref ProcessContainer Processor)
        {
            // A JSON serialize and deserialize round trip gives new Condition objects, so writing
            // parsed replacement values into condition.Value or criteria.Value below leaves the
            // node's own Conditions unchanged for the next process.
            List<Condition> conditions = JsonConvert.DeserializeObject<List<Condition>>(JsonConvert.SerializeObject(Conditions));
            try
            {
                // Global scan processes connect with the process username and password, and all
                // others use the service name, thread token and UID. If this constructor throws,
                // the error is logged and turned into a processing failure before any condition
                // runs.
                var basicAuth = Processor.Process.ProcessType == EngineConstants.TYPE_GLOBAL_SCAN ? new CaptureConnector.CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password) : new CaptureConnector.CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);
            }
            catch (Exception ex)
            {
                // Prefers the inner exception's message, because it usually says more about a
                // failed connection than the wrapper does.
                OnLogHistory(new AuditArgs(Title, Category, "Key object conditional error: " +
                    (ex.InnerException != null ? ex.InnerException.Message : ex.Message), Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", CompletedAsync));

                throw new Exception("Processing Failed: Expired session and an error occurred on the Key Object Conditional.");
            }
            // The same credential choice as above, and this connection is the one used for portal,
            // field and search requests below.
            var batchApi = Processor.Process.ProcessType == EngineConstants.TYPE_GLOBAL_SCAN ? new CaptureConnector.CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password) : new CaptureConnector.CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);
            // This flag is set by the first condition that has replacement tokens and is never
            // reset. Any later condition is therefore also evaluated with isReplacement true,
            // which makes date comparisons use whole days.
            bool HasReplacements = false;
            // Starts true, so an empty condition list, or a search with no archives, selects
            // TrueEdge.
            bool Result = true;
            foreach (var condition in conditions)
            {
                if (ReplacementLogic.HasReplacements(condition.Value))
                {
                    condition.Value = ReplacementLogic.Parse(condition.Value, Processor);
                    HasReplacements = true;
                }
                switch (condition.Type)
                {
                    #region Parse Document Properties

                    // A document-field condition: reads the field named by condition.ID from the
                    // current document's index data and compares all of its values.
                    case EngineConstants.PROPERTY_DOCUMENT:
                        try
                        {
                            // Looks up the portal's connection information through the capture
                            // API, then talks to that portal directly. The document's secure ID
                            // must be fetched before its field data can be read.
                            BatchConnection batchConnection = batchApi.Requests.Portals.GetPortalConnectionInformation(Processor.GSPortalID);
                            IxretixApi api = new IxretixApi(batchConnection);
                            string secID = api.Requests.Documents.GetDocumentSecureID(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID,
                                Processor.Process.SSDocument.SSDocumentID, Processor.Process.LicenseToken);
                            List<FieldItem> Fields = api.Requests.Documents.GetFieldIndexData(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID,
                                Processor.Process.SSDocument.SSDocumentID, Processor.Process.LicenseToken, secID);

                            FieldItem Field = Fields.FirstOrDefault(f => f.ID.Equals(condition.ID));
                            // The admin field supplies the display mask and data type. These
                            // decide whether the value is compared as a string, number, date or
                            // currency.
                            AdminField adminField = api.Requests.Admin.GetAdminField(Processor.Process.SSDocument.SSDBID, condition.ID, Processor.Process.LicenseToken);

                            // A field missing from the index data is treated as having an empty
                            // value. IsEmpty can then still match it when condition.ID is
                            // positive.
                            if (Field == null)
                            {
                                Field = new FieldItem
                                {
                                    ID = condition.ID,
                                    VAL = string.Empty
                                };
                            }

                            List<string> Values = new List<string>();
                            // If the ID is not positive, no values are collected and the empty
                            // list throws below. A multi-value field contributes each entry, and
                            // any other field contributes its single VAL.
                            if (Field.ID > 0)
                            {
                                if (Field.MVAL.Count > 0)
                                {
                                    foreach (var val in Field.MVAL)
                                        Values.Add(val);
                                }
                                else
                                {
                                    Values.Add(Field.VAL);
                                }
                            }

                            if (Values.Count > 0)
                            {
                                Result = Evaluate(condition.Conditional, Values, condition.Value, adminField.Format, FieldLogic.StringType(adminField.Type),
                                    HasReplacements);
                            }
                            else
                            {
                                // This is caught by the general handler below, so the status
                                // becomes failed before the exception is rethrown.
                                throw new Exception("Unable to retrieve document data.");
                            }
                        }
                        catch (LicenseExpiredException)
                        {
                            Processor.Process.Status = EngineConstants.STATUS_LICENSE_INVALID;
                            throw;
                        }
                        catch (Exception e)
                        {
                            Processor.Process.Status = EngineConstants.STATUS_FAILED;
                            throw e;
                        }
                        break;
                    #endregion
                    #region Parse Global Properties
                    // A global-property condition: compares against a property already held on the
                    // process and needs no document request.
                    case EngineConstants.PROPERTY_GLOBAL:
                        List<string> PropertyValues = new List<string>();
                        var GlobalProperty = Processor.Process.Properties.FirstOrDefault(e => e.ID == condition.ID);
                        string Mask = "";
                        Objects.Properties.PropertyType FieldType = Objects.Properties.PropertyType.String;
                        // Properties created in the workflow keep their own type and have no mask.
                        // Other properties take their mask and type from a field definition, read
                        // from the current portal or, for other sources, from the portal and
                        // database stored on the property.
                        if (GlobalProperty.SourceType == EngineConstants.PROPERTY_SOURCE_CREATED)
                        {
                            Mask = "";
                            FieldType = GlobalProperty.Type;
                        }
                        else
                        {
                            AdminField adminField = GlobalProperty.SourceType == EngineConstants.PROPERTY_SOURCE_CURRENT ? batchApi.Requests.
                                Field.GetField(GlobalProperty.FieldID, (int)ServerFormat.Primary) : batchApi.Requests.SSAPI.GetField(GlobalProperty.PortalID,
                                GlobalProperty.DBID, GlobalProperty.FieldID, Processor.Process.ThreadToken);
                            Mask = adminField.Format;
                            FieldType = FieldLogic.StringType(adminField.Type);
                        }

                        // Value priority is the multi-values first, then every cell of every table
                        // row, then the single Value. For example, a table with two rows of three
                        // columns gives six values, and any one of them can satisfy the condition.
                        if (GlobalProperty.MValue != null && GlobalProperty.MValue.Count > 0)
                        {
                            foreach (FieldValue f in GlobalProperty.MValue)
                                PropertyValues.Add(f.Value);
                        }
                        else if (GlobalProperty.TableFields != null && GlobalProperty.TableFields.Count > 0)
                        {
                            foreach (var tableRow in GlobalProperty.TableFields)
                            {
                                foreach (var tableColumn in tableRow.Value)
                                    PropertyValues.Add(tableColumn.Value);
                            }
                        }
                        else
                        {
                            // A null Value is replaced on the property itself, so later nodes see
                            // an empty string instead of null.
                            if (GlobalProperty.Value == null)
                                GlobalProperty.Value = string.Empty;

                            PropertyValues.Add(GlobalProperty.Value);
                        }

                        if (PropertyValues.Count > 0)
                        {
                            Result = Evaluate(condition.Conditional, PropertyValues, condition.Value, Mask, FieldType, HasReplacements);
                        }
                        else
                        {
                            Processor.Process.Status = EngineConstants.STATUS_FAILED;
                            throw new Exception("Unable to get document data: Unable to retrieve document data.");
                        }
                        break;
                    #endregion
                    #region Parse Search Criteria
                    // A search condition passes when the saved search named by condition.ID
                    // returns at least one hit in any of its archives, using the condition's
                    // criteria as search values.
                    case EngineConstants.PROPERTY_SEARCH:
                        try
                        {
                            BatchConnection batchConnection = batchApi.Requests.Portals.GetPortalConnectionInformation(Processor.GSPortalID);
                            IxretixApi api = new IxretixApi(batchConnection);
                            Search search = api.Requests.Searches.GetSearch(Processor.Process.SSDocument.SSDBID, condition.ID, Processor.Process.LicenseToken);
                            Dictionary<int, string> searchValues = new Dictionary<int, string>();
                            // Criterion values get replacement parsing like the condition value.
                            // Two criteria with the same ID make Dictionary.Add throw, and the
                            // general catch below reports that as a failed status.
                            foreach (Criterion criteria in condition.Criteria)
                            {
                                if (ReplacementLogic.HasReplacements(criteria.Value))
                                    criteria.Value = ReplacementLogic.Parse(criteria.Value, Processor);

                                searchValues.Add(criteria.ID, criteria.Value);
                            }

                            foreach (SearchArchive archive in search.Archives)
                            {
                                // Only the first page of up to 50 results is requested, because
                                // one hit is enough to decide the condition.
                                int page = 1;
                                int count = 50;
                                var searchResults = api.Requests.Searches.RunSearch(Processor.Process.SSDocument.SSDBID, archive.ID, condition.ID,
                                    search.Hash, Processor.Process.LicenseToken, searchValues, page, count, true);

                                if (searchResults.Count > 0)
                                {
                                    Result = true;
                                    break; //Stop looking if at least one returns results
                                }
                                // Set for each archive that returns nothing, so the last archive
                                // searched decides a miss. A search with no archives leaves Result
                                // true.
                                Result = false;
                            }
                        }
                        catch (LicenseExpiredException)
                        {
                            Processor.Process.Status = EngineConstants.STATUS_LICENSE_INVALID;
                            throw;
                        }
                        catch (Exception e)
                        {
                            Processor.Process.Status = EngineConstants.STATUS_FAILED;
                            throw e;
                        }
                        break;
                        #endregion
                }

                // AND semantics: every later condition is skipped once one fails, and that
                // condition's false selects FalseEdge.
                if (!Result) //Since we only care about AND logic, break if we get a single false result
                    break;
            }

			// Null edges become empty strings, so both the return value and the stored previous
			// edge are never null.
			TrueEdge = TrueEdge ?? string.Empty;
			FalseEdge = FalseEdge ?? string.Empty;
            // The post operation runs after local properties are loaded and writes the chosen edge
            // into the system property that records the previous edge.
            string edgeString = !Result ? FalseEdge : TrueEdge;

            //Write edge path after loading local properties
            Processor.PostOperations.Add((PostOperation o) =>
            {
                o.Properties.FirstOrDefault(p => p.PropertyID == (int)PropertyLocationType.System && p.ID == (int)PropertyEditType.GetPreviousEdge).Value = edgeString;
            });

			return edgeString;
        }

        #region Internal

        /// <summary>
        /// Compares one actual value with the condition value. IsEmpty and IsNotEmpty are decided
        /// first for every type. Number, date and currency values that do not parse fall back to
        /// the string comparison, and any comparator the chosen type does not handle returns false.
        /// </summary>
        internal bool Evaluate(Comparator comparator, string value, string value2, string mask, Objects.Properties.PropertyType type, bool isReplacement)
        {

            if (comparator == Comparator.IsEmpty)
                return string.IsNullOrEmpty(value);
            if (comparator == Comparator.IsNotEmpty)
                return !string.IsNullOrEmpty(value);
            switch (type)
            {
                // String comparisons ignore case by upper-casing both sides. Ordering comparators
                // are not handled here, so they reach the break and return false.
                case Objects.Properties.PropertyType.String: //String
                    switch (comparator)
                    {
                        case Comparator.Is:
                            return value.ToUpper().Equals(value2.ToUpper());
                        case Comparator.IsNot:
                            return !value.ToUpper().Equals(value2.ToUpper());
                        case Comparator.Contains:
                            return value.ToUpper().Contains(value2.ToUpper());
                    }
                    break;
                case Objects.Properties.PropertyType.Number: //Number
                    int val, val2;
                    // Both sides must parse as integers, or the pair is compared as strings. For
                    // example, a GreaterThan between "abc" and "5" ends in the string case and
                    // returns false.
                    if (!int.TryParse(value, out val) || !int.TryParse(value2, out val2))
                        goto case Objects.Properties.PropertyType.String;
                    switch (comparator)
                    {
                        // Equality and Contains on numbers also go to the string case. So "007" Is
                        // "7" is false, while "10" Contains "1" is true.
                        case Comparator.Is:
                        case Comparator.Contains:
                        case Comparator.IsNot:
                            break;
                        case Comparator.GreaterThan:
                            return val > val2;
                        case Comparator.GreaterThanOrEqual:
                            return val >= val2;
                        case Comparator.LessThan:
                            return val < val2;
                        case Comparator.LessThanOrEqual:
                            return val <= val2;
                    }
                    goto case Objects.Properties.PropertyType.String;
                case Objects.Properties.PropertyType.Date: //Date
                    Dates.DateValidation Date, Date2;
                    // Both dates are parsed with the field's mask. If either one fails to parse,
                    // the pair is compared as text instead.
                    if (!Dates.TryParseDate(value, mask, out Date, true) || !Dates.TryParseDate(value2, mask, out Date2, true))
                        goto case Objects.Properties.PropertyType.String;
                    DateTime d1, d2;
                    // Only the date parts are compared when the condition value came from
                    // replacements or has no time of day in local time. For example, a field
                    // stamped 14:30 and a condition value for the same day with no time are equal
                    // under Is.
                    if (isReplacement || Date2.GetDateTime().ToLocalTime().TimeOfDay == TimeSpan.Zero)
                    {
                        d1 = Date.GetDateTime().ToLocalTime().Date;
                        d2 = Date2.GetDateTime().ToLocalTime().Date;
                    }
                    else
                    {
                        d1 = Date.GetDateTime().ToLocalTime();
                        d2 = Date2.GetDateTime().ToLocalTime();
                    }
                    switch (comparator)
                    {
                        case Comparator.Is:
                            return d1 == d2;
                        case Comparator.IsNot:
                            return d1 != d2;
                        case Comparator.Contains:
                            // Contains matches the condition text against the parsed date's ISO
                            // form, its masked form or the raw value, so partial dates such as a
                            // year alone can still match.
                            return (Date.Iso.ToUpper().Contains(value2.ToUpper()) || Date.Masked.ToUpper().Contains(value2.ToUpper()) || value.ToUpper().Contains(value2.ToUpper()));
                        case Comparator.GreaterThan:
                            return d1 > d2;
                        case Comparator.GreaterThanOrEqual:
                            return d1 >= d2;
                        case Comparator.LessThan:
                            return d1 < d2;
                        case Comparator.LessThanOrEqual:
                            return d1 <= d2;
                    }
                    break;
                case Objects.Properties.PropertyType.Currency: //Currency
                    Decimals.DecimalValidation Cur, Cur2;
                    // Currency values are parsed with the field mask, so a formatted amount and a
                    // plain number with the same value compare as equal.
                    if (!Decimals.TryParseDecimal(value, mask, out Cur) || !Decimals.TryParseDecimal(value2, mask, out Cur2))
                        goto case Objects.Properties.PropertyType.String;
                    decimal c1 = Cur.GetDecimal();
                    decimal c2 = Cur2.GetDecimal();
                    switch (comparator)
                    {
                        case Comparator.Is:
                            return c1 == c2;
                        case Comparator.IsNot:
                            return c1 != c2;
                        case Comparator.Contains:
                            // Like the date case, Contains checks the unmasked, masked and raw
                            // forms of the actual value.
                            return (Cur.Unmasked.ToUpper().Contains(value2.ToUpper()) || Cur.Masked.ToUpper().Contains(value2.ToUpper()) || value.ToUpper().Contains(value2.ToUpper()));
                        case Comparator.GreaterThan:
                            return c1 > c2;
                        case Comparator.GreaterThanOrEqual:
                            return c1 >= c2;
                        case Comparator.LessThan:
                            return c1 < c2;
                        case Comparator.LessThanOrEqual:
                            return c1 <= c2;
                    }
                    break;
            }
            // Reached by types that are not listed and by comparators that a handled type leaves
            // unmatched.
            return false;
        }
        /// <summary>
        /// Multi-value form: true as soon as any single value passes, and false for an empty list.
        /// For example, values {"A","B"} with IsNot "A" return true because "B" differs.
        /// </summary>
        internal bool Evaluate(Comparator comparator, IEnumerable<string> values, string value2, string mask, Objects.Properties.PropertyType type, bool isReplacement)
        {
            foreach (string s in values)
                if (Evaluate(comparator, s, value2, mask, type, isReplacement))
                    return true;
            return false;
        }
        #endregion

        #endregion
    }
}
