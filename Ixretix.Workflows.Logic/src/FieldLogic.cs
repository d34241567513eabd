/*
 * Checks process property values against field definitions fetched through a CaptureApi, and fixes
 * up extracted coordinates after a page is transformed. ValidField runs the per-value checks:
 * empty, length, list membership and type. InvalidFields walks every property of three kinds:
 * table (DynamicList) columns row by row, single values, and multi-values. For each dropdown it
 * resolves a list, either from a fixed ListId or through a primary/secondary mapping. It then
 * calls ValidField, rewrites valid dates to ISO and valid decimals to unmasked text in place, and
 * collects newline-terminated error lines. The extraction helpers either clear or rotate the
 * coordinates of the properties, multi-values and table rows on one page.
 */
using System;
using System.Linq;
using Ixretix.Workflows.Objects;
using System.Configuration;
using System.Collections.Generic;
using Ixretix.Workflows.Objects.Properties;
using Ixretix.Objects;
using Ixretix.CaptureConnector;
using Ixretix.Validation;
using Ixretix.Imaging.ATK;

namespace Ixretix.Workflows.Logic
{
    /// <summary>
    /// Set of functions used to interact with process property fields via Ixretix.CaptureConnector
    /// and retrieving and validating field information.
    /// </summary>
    public static class FieldLogic
    {
        /// <summary>
        /// Validates a field
        /// </summary>
        /// <param name="Value">Value of the field</param>
        /// <param name="allowDefaultDate">If the time for Date fields should be 12 AM if none is specified defaults to false</param>
        /// <param name="Mask">Masking pattern used for Date and Decimal values.</param>
        /// <param name="Size">Maximum length of the value.</param>
        /// <param name="Type">Which type of field to validate against.  Character, Number, Date or Decimal</param>
        /// <param name="list">Optional list of values to validate against.</param>
        /// <param name="fieldName">Name of the field to use in constructing the response message.</param>
        /// <returns>An empty string if valid or an appropriate error message detailing what failed validation.</returns>
        public static string ValidField(string fieldName, PropertyType Type, string Value, int Size, string Mask, FieldList list, bool allowDefaultDate = false)
        {
            // A null or empty value counts as valid and returns before the length, list and type
            // checks, so this method never enforces a required value.
            if (Value == null || Value == string.Empty)
                return "";
            else if (Value.Length > Size)
                return $"{fieldName} field: Failed length validation. Value: '{Value}' is longer than {Size} characters";
            else if (list != null && !list.Values.Any(s => s.Equals(Value, StringComparison.OrdinalIgnoreCase)))
                return $"{fieldName} field: Failed list validation. Value: '{Value}' is not included in the list";
            // The checks run in order (length, list, then type) and the first failure returns, so
            // at most one message comes back per value.
            switch(Type)
            {
                case PropertyType.Character: return ""; //Current implementation ignores Mask and Type for Character fields sent by WebEntry
                case PropertyType.Number:
                    {
                        try
                        {
                            // Convert.ToInt64 throws on text such as "12.5", "abc" or a number
                            // beyond the Int64 range. The catch turns any such exception into the
                            // numeric failure message, and the SqlInt64 result itself is never
                            // read.
                            System.Data.SqlTypes.SqlInt64 result = new System.Data.SqlTypes.SqlInt64(Convert.ToInt64(Value));
                            return "";
                        }
                        catch{
                            return $"{fieldName} field value: '{Value}' failed to match field type numeric.";
                        }
                    }
                case PropertyType.Date:
                    {
                        // Only the Valid flag of the date result is used here. Converting to ISO
                        // is left to the callers in InvalidFields.
                        Validation.Dates.DateValidation result = Validation.Dates.Validate(Value, Mask, allowDefaultDate);
                        if (result.Valid)
                            return "";
                        else return $"{fieldName} field value: '{Value}' failed to match field type date.";
                    }
                case PropertyType.Decimal:
                    {
                        // Decimal validity depends entirely on the mask given to IsValidDecimal.
                        if (Ixretix.Validation.Decimals.IsValidDecimal(Value, Mask))
                            return "";
                        else return $"{fieldName} field value: '{Value}' failed to match field type decimal.";
                    }
            }
            // Reached for any type without a case above, such as DynamicList.
            return $"{fieldName} field value: '{Value}' failed to match unknown type";
        }

        /// <summary>
        /// Converts a string to PropertyType.
        /// Numeric/Integer -> PropertyType.Number
        /// Decimal -> PropertyTye.Decimal
        /// Date -> PropertyType.Date
        /// Character -> PropertyType.Character
        /// </summary>
        /// <param name="propertyType">Property type as javascript string</param>
        /// <returns>PropertyType</returns>
        public static PropertyType StringType(string propertyType)
        {
            // The match is exact and case-sensitive, and both "Integer" and "Numeric" map to
            // Number. A null string falls through to the default without throwing.
            switch(propertyType)
            {
                case "Character": return PropertyType.Character;
                case "Integer":
                case "Numeric": return PropertyType.Number;
                case "Date": return PropertyType.Date;
                case "Decimal": return PropertyType.Decimal;
            }
            // Any unrecognised string yields the enum's zero value, and ValidField then treats the
            // value as whichever type that is.
            return default(PropertyType); //invalid.
        }

        /// <summary>
        /// Validates the field of a given process.
        /// </summary>
        /// <param name="captureApi">CaptureApi used to get the list of fields</param>
        /// <param name="process">Process being validated</param>
        /// <param name="message">Output message detailing on why validation failed or empty if no message if if valid.</param>
        /// <param name="allowDefault">If the time of the date fields should be 12 AM if no time is specified defaults to true</param>
        /// <returns>True if invalid properties are found, false if all properties are valid.</returns>
        public static bool TryValidateFields(CaptureApi captureApi, Process process, out string message, bool allowDefault = true)
        {
            // The result is true when the message is non-empty, meaning validation found problems,
            // and false when every property passed.
            message = FieldLogic.InvalidFields(captureApi, process, allowDefault);
            return (!string.IsNullOrEmpty(message));
        }


        /// <summary>
        /// Validates the field and field lenght of each field in a process and returns a message of any failed field validations.
        /// </summary>
        /// <param name="process">A full process containing the fields to validate.</param>
        /// <returns>An empty value if all properties are valid.  Message describing any validation error is returned. Has multi-line property.</returns>
        public static string InvalidFields(string serviceName, Process process, int UID, Workflows.Objects.Graph.WorkflowNode Node, bool allowDefault = true)
        {
            // The CaptureApi base address comes from app settings and is null if the key is
            // absent.
            string wfapiurl = ConfigurationManager.AppSettings["CaptureApi"];
            // GlobalAction processes authenticate with the process's own username and password.
            // All other processes use the service name, thread token and UID.
            var cApi = process.ProcessType == Process.ProcessTypes.GlobalAction ? new CaptureApi(wfapiurl, process.Username, process.Password, false) : new CaptureApi(wfapiurl, serviceName, process.ThreadToken, UID, false);
            return InvalidFields(cApi, process, allowDefault);
        }

        /// <summary>
        /// Validates the field and field lenght of each field in a process and returns a message of any failed field validations.
        /// </summary>
        /// <param name="captureApi">CaptureApi used to set up field validation list, if a field is a dropdown.</param>
        /// <param name="process">A full process containing the fields to validate.</param>
        /// <param name="allowDefault">Allow default date (12 AM)</param>
        /// <returns>An empty value if all properties are valid.  Message describing any validation error is returned. Has multi-line property.</returns>
        public static string InvalidFields(CaptureApi captureApi, Process process, bool allowDefault = true)
        {
            
            // Every failure appends one line ending in "\n". An empty string at the end means
            // every checked property passed.
            var message = "";
            
            for(int iProp = 0; iProp < process.Properties.Count; iProp++)
            {
                // Properties with the Created source type are skipped entirely: no definition is
                // fetched and no check is made.
                if (process.Properties[iProp].SourceType == Property.PropertySourceType.Created) continue;
                // Table properties keep their cells in TableFields, keyed by column field ID, each
                // with a list of row values. Row j of every column belongs to the same table row.
                if (process.Properties[iProp].Type == PropertyType.DynamicList)
                {
                    /*************************************
                     *  VALUIDATE TABLE FIELD PROPERTIES *
                     ****************************************/
                    if (process.Properties[iProp].TableFields == null) continue;
                    // The empty TableField stays in place only when the source type is neither
                    // Field nor Remote.
                    var tableField = new TableField();
                    switch(process.Properties[iProp].SourceType)
                    {
                        // Any SourceType other than 0 or 1 leaves the empty TableField made
                        // above, so its Fields drive the column loops below.
                        case Property.PropertySourceType.Field: tableField = captureApi.Requests.Field.GetTableField(process.Properties[iProp].FieldID, 1); break;
                        // Remote definitions are fetched with the portal, DB and field IDs plus
                        // the process's thread token.
                        case Property.PropertySourceType.Remote: tableField = captureApi.Requests.SSAPI.GetTableField(process.Properties[iProp].PortalID, process.Properties[iProp].DBID, process.Properties[iProp].FieldID, process.ThreadToken); break;
                    }
                    var currentProperty = process.Properties[iProp];
                    // This buffer holds column definitions only for columns that both appear in
                    // the table definition and have values in this property. Other columns are
                    // skipped in the loop below.
                    var tableFieldsBuffer = new Dictionary<int, AdminField>();
                    foreach(var fid in tableField.Fields)
                    {
                        if (process.Properties[iProp].TableFields.ContainsKey(fid))
                        {
                            switch(process.Properties[iProp].SourceType)
                            {
                                case Property.PropertySourceType.Field: tableFieldsBuffer[fid] = captureApi.Requests.Field.GetField(fid, 1); break;
                                case Property.PropertySourceType.Remote: tableFieldsBuffer[fid] = captureApi.Requests.SSAPI.GetField(process.Properties[iProp].PortalID, process.Properties[iProp].DBID, fid, process.ThreadToken); break;
                            }
                        }
                    }
                    var subFieldBuffer = new Dictionary<int, AdminField>();
                    // This buffer holds definitions of the other non-table properties with a
                    // positive ID, keyed by FieldID, for dropdown columns whose list depends on a
                    // value outside the table. A later property with the same FieldID overwrites
                    // an earlier one, and one definition is fetched per such property for each
                    // table property.
                    foreach(var prop in process.Properties.Where(p => p.ID > 0 && p.Type != PropertyType.DynamicList && !(p.ID == currentProperty.ID))) subFieldBuffer[prop.FieldID] = GetField(prop);


                    // Columns are visited in table-definition order, and messages report the
                    // column's field ID rather than its position.
                    for(int i = 0; i < tableField.Fields.Count(); i++)
                    {
                        int fieldId = tableField.Fields[i];
                        AdminField field = new AdminField();
                        List<FieldValue> fieldValues = new List<FieldValue>();
                        // A column is skipped when it has no fetched definition or no row values,
                        // so it gets no check and no conversion.
                        if (!tableFieldsBuffer.TryGetValue(fieldId, out field) || !currentProperty.TableFields.TryGetValue(fieldId, out fieldValues)) continue;

                        // j is the zero-based row index, and messages report it as j + 1.
                        for (int j = 0; j < fieldValues.Count; j++)
                        {
                            var row = fieldValues[j];
                            // rowList stays null unless a dropdown list is resolved below, and a
                            // null list makes ValidField skip the membership check.
                            FieldList rowList = null;
                            //check if this field is a dropdown and validate the value against it.
                            if(field.List.Type == "dropdown" && !string.IsNullOrEmpty(row.Value))
                            {
                                // A listId of 0 means no list was resolved, which leaves rowList
                                // null at the end of this block.
                                int listId = 0;
                                // A fixed ListId takes priority, and the primary/secondary mapping
                                // is used only when it is not positive.
                                if(field.List.ListId > 0)
                                {
                                    listId = field.List.ListId;
                                }
                                else if(field.List.Secondary > 0 || field.List.Primary > 0)
                                {
                                    // failure records that a dependency definition or value is
                                    // missing, and it blocks the mapping lookup below so listId
                                    // stays 0.
                                    bool failure = false;
                                    AdminField secondaryField = new AdminField();
                                    string secondaryFieldValue = "";
                                    if(field.List.Secondary > 0)
                                    {
                                        List<FieldValue> secondaryFieldValues = new List<FieldValue>();
                                        // The secondary dependency is looked up first as another
                                        // column of the same table, which uses this row's value.
                                        // Only after that is it looked up as a standalone
                                        // property, which uses that property's single value.
                                        if(!tableFieldsBuffer.TryGetValue((int)field.List.Secondary, out secondaryField))
                                        {
                                            if(!subFieldBuffer.TryGetValue((int)field.List.Secondary, out secondaryField))
                                            {
                                                failure = true;
                                                message += $"TableField Property: {currentProperty.Name} | Column ID: {fieldId} | Row: {j + 1} | " +
                                                $"Error: Secondary dynamic list dependency missing in process. Missing property id, {field.List.Secondary}\n";
                                            }
                                            else
                                            {
                                                // The matching property is found again by FieldID to
                                                // read its value, and the first match wins if
                                                // several share the FieldID.
                                                Property secondaryprop = process.Properties.Where(p => p.ID > 0 && p.Type != PropertyType.DynamicList && !(p.ID == currentProperty.ID) && p.FieldID == field.List.Secondary).FirstOrDefault();
                                                // The value is normalised to masked form so it
                                                // compares equal to mapping entries normalised the
                                                // same way, even when the text was typed in another
                                                // accepted form.
                                                if (secondaryprop != null && secondaryprop.ID > 0 && !string.IsNullOrEmpty(secondaryprop.Value))
                                                    secondaryFieldValue = BasicValidateValue(secondaryField, secondaryprop.Value, true);
                                                else
                                                {
                                                    failure = true;
                                                    message += $"TableField Property: {currentProperty.Name} | Column ID: {fieldId} | Row: {j + 1} | " +
                                                    $"Error: Value for secondary list property id, {field.List.Secondary}, missing or empty\n";
                                                }
                                            }
                                        }
                                        else if(!(currentProperty.TableFields.TryGetValue((int)field.List.Secondary, out secondaryFieldValues) &&
                                            secondaryFieldValues.Count > j) || 
                                            string.IsNullOrEmpty(secondaryFieldValues[j].Value))
                                        {
                                            // This branch is reached when the secondary is a
                                            // column of the same table but this row has no value
                                            // for it: the column is absent, it has no more than j
                                            // rows, or the cell is empty. The short-circuit keeps
                                            // secondaryFieldValues[j] from being read when the
                                            // index does not exist.
                                            failure = true;
                                            message += $"TableField Property: {currentProperty.Name} | Column ID: {fieldId} | Row: {j + 1} | " +
                                            $"Error: Row value for secondary list property id, {field.List.Secondary}, missing or empty\n";
                                        } else secondaryFieldValue = BasicValidateValue(secondaryField, secondaryFieldValues[j].Value, true);
                                    }
                                    //Validate the primary field
                                    AdminField primaryField = new AdminField();
                                    // The primary dependency follows the same order as the
                                    // secondary: first a column of this table at row j, then a
                                    // standalone property.
                                    string primaryFieldValue = "";
                                    if(field.List.Primary > 0)
                                    {
                                        List<FieldValue> primaryFieldValues = new List<FieldValue>();
                                        // When the primary is not a column, the standalone
                                        // property definitions in subFieldBuffer are tried next.
                                        if(!tableFieldsBuffer.TryGetValue((int)field.List.Primary, out primaryField))
                                        {
                                            if(!subFieldBuffer.TryGetValue((int)field.List.Primary, out primaryField))
                                            {
                                                failure = true;
                                                message += $"TableField Property: {currentProperty.Name} | Column ID: {fieldId} | Row: {j + 1} | " +
                                                $"Error: Primary dynamic list dependency missing in process. Missing property id, {field.List.Primary}\n";
                                            }
                                            else
                                            {
                                                Property primaryprop = process.Properties.Where(p => p.ID > 0 && p.Type != PropertyType.DynamicList && !(p.ID == currentProperty.ID) && p.FieldID == field.List.Primary).FirstOrDefault();
                                                if (primaryprop != null && primaryprop.ID > 0 && !string.IsNullOrEmpty(primaryprop.Value))
                                                    primaryFieldValue = BasicValidateValue(primaryField, primaryprop.Value, true);
                                                else
                                                {
                                                    failure = true;
                                                    message += $"TableField Property: {currentProperty.Name} | Column ID: {fieldId} | Row: {j + 1} | " +
                                                    $"Error: Value for primary list property id, {field.List.Primary}, missing or empty\n";
                                                }
                                            }
                                        }
                                        else if(!(currentProperty.TableFields.TryGetValue((int)field.List.Primary, out primaryFieldValues) &&
                                            primaryFieldValues.Count > j) || 
                                            string.IsNullOrEmpty(primaryFieldValues[j].Value))
                                        {
                                            // This branch is reached when the primary column has
                                            // no usable value in row j, as in the secondary case
                                            // above.
                                            failure = true;
                                            message += $"TableField Property: {currentProperty.Name} | Column ID: {fieldId} | Row: {j + 1} | " +
                                            $"Error: Row value for primary list property id, {field.List.Primary}, missing or empty\n";
                                        } else primaryFieldValue = BasicValidateValue(primaryField, primaryFieldValues[j].Value, true);
                                    }
                                    // Any missing dependency skips the mapping, so the row keeps
                                    // listId 0 and gets no list check, only the error lines
                                    // already written.
                                    if (!failure)
                                    {
                                        // With both set, an entry must match both normalised
                                        // values. For example, a mapping {Primary "A", Secondary
                                        // "X", ListId 7} with row values "A" and "X" gives listId
                                        // 7.
                                        if(field.List.Secondary > 0 && field.List.Primary > 0) 
                                        {
                                            //validate using the mapping
                                            var map = field.List.Mapping.FirstOrDefault(m => BasicValidateValue(primaryField, m.PrimaryValue, true) == primaryFieldValue &&
                                            BasicValidateValue(secondaryField, m.SecondaryValue, true) == secondaryFieldValue);
                                            // When no entry matches, the error is reported and
                                            // listId stays 0, so the row's own value is not
                                            // checked against any list.
                                            if (map == null)
                                                message += $"TableField Property: {currentProperty.Name} | Column ID: {fieldId} | Row: {j + 1} | " +
                                                $"Error: Failed to find a matched map with primary list value \"{primaryFieldValue}\" and secondary list value \"{secondaryFieldValue}\" \n";
                                            else listId = map.ListId;
                                        }
                                        else
                                        {
                                            // Only the primary value is compared here, and the
                                            // first mapping whose normalised PrimaryValue equals
                                            // it supplies the list.
                                            var map = field.List.Mapping.FirstOrDefault(m => BasicValidateValue(primaryField, m.PrimaryValue, true) == primaryFieldValue);
                                            if (map == null)
                                                message += $"TableField Property: {currentProperty.Name} | Column ID: {fieldId} | Row: {j + 1} | " +
                                                $"Error: Failed to find a matched map with primary list value \"{primaryFieldValue}\"\n";
                                            else listId = map.ListId; 
                                        }
                                    }
                                }
                                // The list is fetched by the current table property's source type,
                                // not by the dependency's source type.
                                rowList = listId == 0 ? null : GetList(currentProperty, listId);
                            }
                            // Validation runs on the raw row value, before the conversion below
                            // rewrites it.
                            var validationMessage = ValidField(field.Name, StringType(field.Type), row.Value, field.Length, field.Format, rowList, allowDefault);
                            // viewValue is the text shown in any error message, and it becomes the
                            // masked form when the conversion below succeeds.
                            var viewValue = row.Value;
                            //attempt to validate the date and convert it to ISO
                            if(StringType(field.Type) == PropertyType.Date && !string.IsNullOrEmpty(row.Value))
                            {
                                // This conversion always passes true for the default date,
                                // whatever allowDefault is, and a valid date is stored back into
                                // the process's row as ISO.
                                var dateResult = Validation.Dates.Validate(row.Value, field.Format, true);
                                if (dateResult.Valid)
                                {
                                    row.Value = dateResult.Iso;
                                    viewValue = dateResult.Masked;
                                }
                            }
                            else if(StringType(field.Type) == PropertyType.Decimal && !string.IsNullOrEmpty(row.Value))
                            {
                                // A valid decimal is stored back unmasked, while the masked form
                                // is kept only for the message.
                                var decimalResult = Validation.Decimals.ValidateDecimal(row.Value, field.Format, false);
                                if (decimalResult.Valid)
                                {
                                    row.Value = decimalResult.Unmasked;
                                    viewValue = decimalResult.Masked;
                                }
                            }

                            // Table errors use their own line format: row, property name, shown
                            // value, then the ValidField message.
                            if (!string.IsNullOrEmpty(validationMessage))
                                message += $"TableField Row: {j+1} | Property: {process.Properties[iProp].Name} | Value: {viewValue} | Error: " + validationMessage + "\n";

                        }
                    }
                }
                else
                {
                    // The definition is fetched through the local GetField below, which picks
                    // Field or Remote requests by source type.
                    AdminField propertyField = GetField(process.Properties[iProp]);

                    //perform extra MV/TB cleanup before validating
                    if (propertyField.MultiValue && process.Properties[iProp].Value != null)
                    {
                        // For a multi-value field, a single Value is moved into a new MValue list
                        // with its confidence and then cleared. This replaces any existing MValue
                        // entries and sends the property to the multi-value branch below.
                        process.Properties[iProp].MValue = new List<FieldValue>();
                        process.Properties[iProp].MValue.Add(new FieldValue(process.Properties[iProp].Value, process.Properties[iProp].Confidence));
                        process.Properties[iProp].Value = null;
                        process.Properties[iProp].Confidence = 0;
                    }
                    //end

                    if(process.Properties[iProp].Value != null)
                    {
                        // fl stays null unless a dropdown list is resolved, so ValidField skips
                        // the list check.
                        FieldList fl = null;


                        Property prop = process.Properties[iProp];
                        if (propertyField.List.Type == "dropdown" && !string.IsNullOrEmpty(prop.Value))
                        {
                            int listId = 0;
                            
                            if (propertyField.List.ListId > 0) //is mapped - not due to absense of a mapping that was to resolve to this list
                            {
                                listId = propertyField.List.ListId;
                            }
                            else
                            {

                                // Candidate dependencies are all non-table properties with a
                                // positive ID. Unlike the table branch, the current property is
                                // not excluded.
                                var subFields = process.Properties.Where(p => p.ID > 0 && p.Type != PropertyType.DynamicList);

                                // When only Secondary is positive, neither this branch nor the
                                // primary-only branch runs, so listId stays 0 and no list check
                                // happens.
                                if (propertyField.List.Secondary > 0 && propertyField.List.Primary > 0)
                                {
                                    var primaryProperty = subFields.FirstOrDefault(p => p.FieldID == propertyField.List.Primary);
                                    // GetField returns null for a missing property, and that null
                                    // is what is reported below as a missing dependency.
                                    var primaryField = GetField(primaryProperty);

                                    var secondaryProperty = subFields.FirstOrDefault(p => p.FieldID == propertyField.List.Secondary);
                                    var secondaryField = GetField(secondaryProperty);

                                    bool failure = false;

                                    // Both dependencies are checked before returning, so a
                                    // property missing both gets two error lines.
                                    if (primaryField == null)
                                    {
                                        failure = true;
                                        message += $"Property: {prop.Name} | Error: Primary dynamic list dependency missing in process. Missing property id, {propertyField.List.Primary}\n";
                                    }
                                    if (secondaryField == null)
                                    {
                                        failure = true;
                                        message += $"Property: {prop.Name} | Error: Secondary dynamic list dependency missing in process. Missing property id, {propertyField.List.Secondary}\n";
                                    }

                                    if (!failure)
                                    {
                                        // This assignment rewrites the dependency property's value
                                        // in the process itself. A dependency visited later in the
                                        // loop is therefore validated in its masked form, and the
                                        // change stays on the process after return.
                                        if(!string.IsNullOrEmpty(primaryProperty.Value)) primaryProperty.Value = BasicValidateValue(primaryField, primaryProperty.Value, true);
                                        if(!string.IsNullOrEmpty(secondaryProperty.Value)) secondaryProperty.Value = BasicValidateValue(secondaryField, secondaryProperty.Value, true);


                                        // Each mapping's values are normalised with the same field
                                        // as the property values just before, so a mapping stored
                                        // as "1/2/2020" still matches a property typed in another
                                        // accepted form. This works only because the two lines
                                        // above already rewrote both property values to masked form.
                                        var map = propertyField.List.Mapping.FirstOrDefault(m => BasicValidateValue(primaryField, m.PrimaryValue, true) == primaryProperty.Value &&
                                            BasicValidateValue(secondaryField, m.SecondaryValue, true) == secondaryProperty.Value);
                                        // When no entry matches, listId stays 0, so this
                                        // property's value is not checked against any list.
                                        if (map == null)
                                            message += $"Property: {prop.Name} | Error: Failed to find a matched map with primary list value \"{primaryProperty.Value}\"" +
                                                       $" and secondary list value \"{secondaryProperty.Value}\" \n";
                                        else listId = map.ListId;

                                    }
                                }
                                else if (propertyField.List.Primary > 0)
                                {

                                    // Only the primary dependency is needed here, and the first
                                    // property with that FieldID is used.
                                    var primaryProperty = subFields.FirstOrDefault(p => p.FieldID == propertyField.List.Primary);
                                    var primaryField = GetField(primaryProperty);


                                    bool failure = false;
                                    if (primaryField == null)
                                    {
                                        failure = true;
                                        message += $"Property: {prop.Name} | Error: Primary dynamic list dependency missing in process. Missing property id, {propertyField.List.Primary}\n";
                                    }

                                    if (!failure)
                                    {
                                        // As in the two-dependency case, the primary property's
                                        // value is rewritten to masked form in place.
                                        if(!string.IsNullOrEmpty(primaryProperty.Value)) primaryProperty.Value = BasicValidateValue(primaryField, primaryProperty.Value, true);

                                        // The first mapping whose normalised PrimaryValue equals
                                        // the masked primary value supplies the list ID.
                                        var map = propertyField.List.Mapping.FirstOrDefault(m => BasicValidateValue(primaryField, m.PrimaryValue, true) == primaryProperty.Value);
                                        if (map == null)
                                            message += $"Property: {prop.Name} | Error: Failed to find a matched map with primary list value \"{primaryProperty.Value}\"\n";
                                        else listId = map.ListId;
                                    }
                                }
                            }
                            
                            // GetList uses this property's source type to choose between Field and
                            // Remote requests.
                            fl = (listId == 0 ? null : GetList(prop, listId));
                        }
                        // The check runs against the value before its in-place conversion below.
                        var rv = ValidField(process.Properties[iProp].Name, StringType(propertyField.Type), process.Properties[iProp].Value, propertyField.Length, propertyField.Format, fl, allowDefault);

                        //attempt to validate the date and convert it to ISO
                        var viewValue = process.Properties[iProp].Value;
                        // The conversion is chosen by the property's own Type, not by the
                        // definition's type string, and the date call here passes allowDefault.
                        if(process.Properties[iProp].Type == PropertyType.Date) 
                        {
                            var dateResult = Validation.Dates.Validate(process.Properties[iProp].Value, propertyField.Format, allowDefault);
                            if (dateResult.Valid)
                            {
                                // On success the process keeps the ISO date, and the message shows
                                // the masked form.
                                process.Properties[iProp].Value = dateResult.Iso;
                                viewValue = dateResult.Masked;
                            }
                        }
                        else if(process.Properties[iProp].Type == PropertyType.Decimal)
                        {
                            // On success the decimal is stored unmasked in the process, and the
                            // message shows the masked form.
                            var decimalResult = Validation.Decimals.ValidateDecimal(process.Properties[iProp].Value, propertyField.Format, false);
                            if (decimalResult.Valid)
                            {
                                process.Properties[iProp].Value = decimalResult.Unmasked;
                                viewValue = decimalResult.Masked;
                            }

                        }

                        // Single-value errors carry no row number, only the property name, the
                        // shown value and the ValidField message.
                        if (!string.IsNullOrEmpty(rv))
                            message += $"Property: {process.Properties[iProp].Name} | Value: {viewValue} | Error: " + rv + "\n";
                    }
                    /*******************************************
                     * VALIDATE MULTI VALUED PROPERTIES        *
                     *******************************************/
                    else if(process.Properties[iProp].MValue != null && process.Properties[iProp].MValue.Count > 0)
                    {
                        // As in the single-value case, fl stays null unless a list ID is found.
                        FieldList fl = null;
                        // In this multi-value branch the list is fetched, as in the single-value
                        // test, only for a "dropdown". Only a fixed ListId is used here, with no
                        // primary/secondary mapping.
                        if (propertyField.List.Type == "dropdown")
                        {
                            // listId stays 0 when the definition has no positive ListId, so the
                            // values are checked without a list.
                            int listId = 0;
                            if (propertyField.List.ListId > 0)
                            {
                                listId = propertyField.List.ListId;
                            }
                            // One list is fetched per property and shared by every entry.
                            fl = (listId == 0 ? null : GetList(process.Properties[iProp], listId));
                        }
                        
                        // Each entry is checked on its own and produces its own error line. The
                        // FieldValue objects are rewritten in place while the loop runs.
                        foreach (var value in process.Properties[iProp].MValue)
                        {
                            
                            // Here the type comes from the definition's type string through
                            // StringType, not from the property's Type.
                            var rv = ValidField(process.Properties[iProp].Name, StringType(propertyField.Type), value.Value, propertyField.Length, propertyField.Format, fl, allowDefault);
                            var viewValue = value.Value;


                            //attempt to validate the date and convert it to ISO
                            if(StringType(propertyField.Type) == PropertyType.Date)
                            {
                                // Dates in multi-value entries always pass true for the default
                                // date, whatever allowDefault is.
                                var dateResult = Validation.Dates.Validate(value.Value, propertyField.Format, true);
                                if (dateResult.Valid)
                                {
                                    // The stored entry becomes ISO, and the message shows the
                                    // masked form.
                                    value.Value = dateResult.Iso;
                                    viewValue = dateResult.Masked;
                                }
                            } 
                            else if(StringType(propertyField.Type) == PropertyType.Decimal)
                            {
                                // A valid decimal entry is stored unmasked, and the masked text is
                                // kept only for display.
                                var decimalResult = Validation.Decimals.ValidateDecimal(value.Value, propertyField.Format, false);
                                if (decimalResult.Valid)
                                {
                                    value.Value = decimalResult.Unmasked;
                                    viewValue = decimalResult.Masked;
                                }
                            }

                            // Each failing entry adds one line, so a property with three bad
                            // entries adds three lines.
                            if (!string.IsNullOrEmpty(rv))
                                message += $"Property: {process.Properties[iProp].Name} | Value: {viewValue} | Error: " + rv + "\n";
                        }
                    }
                }
                
            }
            // The local functions below capture captureApi and process from this call.
            return message;

            // A null property yields null, and so does any source type other than Field or Remote.
            AdminField GetField(Property property)
            {
                // Returning null here is what the single-value dropdown branch relies on to detect
                // a missing dependency property.
                if (property == null) return null;
                switch (property.SourceType)
                {
                    case Property.PropertySourceType.Field: return captureApi.Requests.Field.GetField(property.FieldID, 1);
                    case Property.PropertySourceType.Remote: return captureApi.Requests.SSAPI.GetField(property.PortalID, property.DBID, property.FieldID, process.ThreadToken);
                }
                return null;
            }

            // The list is chosen by the given property's source type, and any other source type
            // yields null, which callers treat as no list.
            FieldList GetList(Property property, int listId)
            {
                switch (property.SourceType)
                {
                    // Local lists are fetched by ID alone, with the same trailing argument used
                    // for local field requests.
                    case Property.PropertySourceType.Field: return captureApi.Requests.Field.GetList(listId, 1);
                    // Remote lists also need the property's portal and DB IDs and the process's
                    // thread token.
                    case Property.PropertySourceType.Remote: return captureApi.Requests.SSAPI.GetList(property.PortalID, property.DBID, listId, process.ThreadToken);
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the ADMIN Field of a given property
        /// </summary>
        /// <param name="prop">Property to get the field of</param>
        /// <returns></returns>
        public static AdminField GetField(Property prop, CaptureApi CaptureApi)
        {
            // Unsaved properties (ID below 1) and table properties return null. A source type
            // other than Field or Remote returns an empty AdminField instead of null.
            if (prop.ID < 1 || prop.Type == PropertyType.DynamicList) return null;
            var RV = new AdminField();
            if(prop.SourceType == Property.PropertySourceType.Field) {
                RV = CaptureApi.Requests.Field.GetField(prop.FieldID, 1);
            }
            else if(prop.SourceType == Property.PropertySourceType.Remote) {
                // Unlike the local helper in InvalidFields, this uses the CaptureApi's thread
                // token rather than a process's.
                RV = CaptureApi.Requests.SSAPI.GetField(prop.PortalID, prop.DBID, prop.FieldID, CaptureApi.ThreadToken);
            }

            return RV;
        }

        public static TableField GetTableField(Property prop, CaptureApi cApi)
        {
            // This mirrors GetField for table properties only: anything not a saved DynamicList,
            // or with another source type, yields null.
            if (prop.ID < 1 || prop.Type != PropertyType.DynamicList) return null;
            else if(prop.SourceType == Property.PropertySourceType.Field) return cApi.Requests.Field.GetTableField(prop.FieldID, 1);
            else if(prop.SourceType == Property.PropertySourceType.Remote) return cApi.Requests.SSAPI.GetTableField(prop.PortalID, prop.DBID, prop.FieldID, cApi.ThreadToken);
            else return null;
        }

        #region EXTRACTION HELPERS
        /// <summary>
        /// Helper funtion that hanldes all the clean up needed after an extraction of a property's template's fields.
        /// Will handle whitelisting and cooridnates.
        /// </summary>
        /// <param name="Properties"></param>
        /// <param name="transformation"></param>
        public static void CleanUpExtractedProperties(List<Property> Properties, ImageTransform transformation, int pageindex, int height, int width)
        {
            /*If the page was rotated the coordinates are of no use. We will clear these if it contains the page
            we just rotated*/
            if(transformation.HasFlag(ImageTransform.ROTATE180) ||
                transformation.HasFlag(ImageTransform.WHITELIST) || transformation.HasFlag(ImageTransform.AUTO_WHITELIST_COORD))
            {
                // In this branch, only items whose Page equals pageindex lose their coordinates,
                // and items on other pages are left alone.
                foreach(var prop in Properties)
                {
                    // The true argument leaves MValue and TableFields to the page-filtered loops
                    // below, so entries on other pages keep their coordinates.
                    if (prop.Page == pageindex)
                        ClearCoordinates(prop, true);
                    if (prop.MValue != null)
                        prop.MValue.Where(mv => mv.Page == pageindex).ToList().ForEach(mv => mv.ClearCoordinates()); 
                    // A null TableFields is treated as empty, so properties without table data
                    // pass through.
                    foreach(var field in prop.TableFields ?? Enumerable.Empty<KeyValuePair<int, List<FieldValue>>>())
                        field.Value.Where(row => row.Page == pageindex).ToList().ForEach(row => row.ClearCoordinates());
                }
            }
            else /*If the page was rotated we will rotate all the coordinates of the prop's,mv's and tb's for the given page*/
            {
                // In this branch, the property, its multi-values and its table rows are each
                // rotated only when their own Page equals pageindex.
                foreach(var prop in Properties)
                {
                    // height and width are passed unchanged to every rotation call for this page.
                    if (prop.Page == pageindex)
                        RotatePropertyCoordinates(prop, transformation, height, width);
                    if (prop.MValue != null)
                        prop.MValue.Where(mv => mv.Page == pageindex).ToList().ForEach(mv => RotateFieldCoordinates(mv, transformation, height, width));
                    foreach(var field in prop.TableFields ?? Enumerable.Empty<KeyValuePair<int, List<FieldValue>>>())
                        field.Value.Where(row => row.Page == pageindex).ToList().ForEach(row => RotateFieldCoordinates(row, transformation, height, width));
                }
            }
        }
        /// <summary>
        /// Helper function that clears the coordinates and page of a property
        /// and, unless ignored, the coordinates of its MVs and TBs.
        /// </summary>
        /// <param name="prop"></param>
        /// <param name="IgnoreMVTB">If the MVs and TBs of the prop should be left untouched</param>
        public static void ClearCoordinates(Property prop, bool IgnoreMVTB = false)
        {
            // Zeroing all four edges and the page also makes the rotate helpers skip this property
            // later, because they ignore an all-zero box.
            prop.Left = 0;
            prop.Right = 0;
            prop.Top = 0;
            prop.Bottom = 0;
            prop.Page = 0;
            if (!IgnoreMVTB)
            {
                // Null MValue or TableFields collections, and null row lists, are treated as
                // empty.
                foreach (var field in prop.MValue ?? Enumerable.Empty<FieldValue>()) field.ClearCoordinates();
                foreach (var field in prop.TableFields ?? Enumerable.Empty<KeyValuePair<int, List<FieldValue>>>())
                    foreach (var row in field.Value ?? Enumerable.Empty<FieldValue>()) row.ClearCoordinates();
            }
        }
        /// <summary>
        /// Takes a given property whose coordinates are in reference to the page origin and transforms
        /// the property's coordinates for the given rotation.
        /// </summary>
        /// <param name="prop">Extracted Template Field</param>
        /// <param name="transformation">The transformation to perform</param>
        /// <param name="height">The height of the page given the transformation taking place</param>
        /// <param name="width">The width of the page given the transformation taking place</param>
        public static void RotatePropertyCoordinates(Property prop, ImageTransform transformation, int height, int width)
        {

            // An all-zero box means the property has no coordinates, for example after
            // ClearCoordinates, and it is left unchanged.
            if (prop.Top == 0 && prop.Bottom == 0 && prop.Left == 0 && prop.Right == 0) return;
            // The original edges are saved first because each new edge is computed from the old
            // values.
            var oR = prop.Right;
            var oL = prop.Left;
            var oT = prop.Top;
            var oB = prop.Bottom;
            //90 Degree Rotation
            if (transformation.HasFlag(ImageTransform.FIX_90))
            {
                // FIX_90 is tested first, then FIX_270, then FIX_180, and only the first flag
                // present is applied. Example with width 1000 and box L100 R300 T50 B80: Top 700,
                // Bottom 900, Left 50, Right 80.
                prop.Top = width - oR;
                prop.Bottom = width - oL;
                prop.Left = oT;
                prop.Right = oB;
            //270 Degree Rotation
            }
            else if (transformation.HasFlag(ImageTransform.FIX_270))
            {
                // Example with height 2000 and box L100 R300 T50 B80: Top 100, Bottom 300, Left
                // 1920, Right 1950.
                prop.Top = oL;
                prop.Bottom = oR;
                prop.Left = height - oB;
                prop.Right = height - oT;
            //180 Degree Rotation
            }
            else if (transformation.HasFlag(ImageTransform.FIX_180))
            {
                // Example with height 2000, width 1000 and box L100 R300 T50 B80: Top 1920, Bottom
                // 1950, Left 700, Right 900. With none of the three flags set, the box stays as it
                // was.
                prop.Top = height - oB;
                prop.Bottom = height - oT;
                prop.Left = width - oR;
                prop.Right = width - oL;
            }
        }

        /// <summary>
        /// Takes a given field value whose coordinates are in reference to the page origin and transforms
        /// the field value's coordinates for the given rotation.
        /// </summary>
        /// <param name="field">Extracted field value</param>
        /// <param name="transformation">The transformation to perform</param>
        /// <param name="height">The height of the page given the transformation taking place</param>
        /// <param name="width">The width of the page given the transformation taking place</param>
        public static void RotateFieldCoordinates(FieldValue field, ImageTransform transformation, int height, int width)
        {
            // These are the same rules as RotatePropertyCoordinates, applied to a multi-value
            // entry or table cell: an all-zero box is skipped.
            if (field.Top == 0 && field.Bottom == 0 && field.Left == 0 && field.Right == 0) return;
            // The original edges are copied so the new ones are all computed from the pre-rotation
            // box.
            var oR = field.Right;
            var oL = field.Left;
            var oT = field.Top;
            var oB = field.Bottom;
            //90 Degree Rotation
            if (transformation.HasFlag(ImageTransform.FIX_90))
            {
                // The formulas match the property version: with width 1000, a box L100 R300
                // becomes Top 700, Bottom 900.
                field.Top = width - oR;
                field.Bottom = width - oL;
                field.Left = oT;
                field.Right = oB;
            //270 Degree Rotation
            }
            else if (transformation.HasFlag(ImageTransform.FIX_270))
            {
                // With height 2000, a box T50 B80 becomes Left 1920, Right 1950, and the old
                // Left/Right become Top/Bottom.
                field.Top = oL;
                field.Bottom = oR;
                field.Left = height - oB;
                field.Right = height - oT;
            //180 Degree Rotation
            }
            else if (transformation.HasFlag(ImageTransform.FIX_180))
            {
                // Both axes are mirrored: with height 2000 and width 1000, a box T50 B80 L100 R300
                // becomes T1920 B1950 L700 R900.
                field.Top = height - oB;
                field.Bottom = height - oT;
                field.Left = width - oR;
                field.Right = width - oL;
            }
        }

        #endregion
        /// <summary>
        /// Normalises a value by the definition's type string, so mapping entries and dependency
        /// values compare in one form. Masked form is returned when returnAsMasked is set,
        /// otherwise ISO for dates or unmasked text for decimals.
        /// </summary>
        internal static string BasicValidateValue(AdminField field, string value, bool returnAsMasked)
        {
            // Null or empty input is returned as is, without reading the field.
            if (string.IsNullOrEmpty(value)) return value;
            switch(field.Type)
            {
                case "Date":
                    // Dates always pass true for the default date here, and a value that fails
                    // validation comes back unchanged.
                    var dateResult = Validation.Dates.Validate(value, field.Format, true);
                    if(dateResult.Valid) return returnAsMasked ? dateResult.Masked : dateResult.Iso;
                    else return value;
                case "Decimal": 
                    // An invalid decimal is returned unchanged, so it is still compared as raw
                    // text.
                    var decimalResult = Validation.Decimals.ValidateDecimal(value, field.Format, false);
                    if(decimalResult.Valid) return returnAsMasked ? decimalResult.Masked : decimalResult.Unmasked;
                    else return value;
                // Types other than "Date" and "Decimal", including a null type, return the value
                // untouched.
                default: return value;
            }
        }
    }
}
