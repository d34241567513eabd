/*
 * Fills missing process fields by looking them up in a SQL table, keyed on fields that already
 * have confident values. Execute splits the node's field maps into two groups. Sources are
 * matching properties above the Confidence threshold that have a value. Required fields are
 * matching properties with a positive ID that fall short. For each required field, GetSQLData runs
 * with all sources as equality filters, and the result is written back with full confidence. Date
 * and number results are reformatted against the field's format from the capture API before they
 * are stored.
 */
using Ixretix.CaptureConnector;
using static Ixretix.Validation.Dates;
using static Ixretix.Validation.Decimals;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Ixretix.Workflows.Logic;
using System.Data.SqlClient;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitDXC : DXC
    {
        public InitDXC(string Key) : base(Key) { }

        public override string Execute(ref ProcessContainer Processor)
        {
            OnLogHistory(new AuditArgs(Title, Category, "Starting Data Lookup", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));

            List<DXCFieldSource> Sources = new List<DXCFieldSource>();
            List<DXCField> RequiredFields = new List<DXCField>();

            foreach (DXCField fieldMap in FieldMaps)
            {
                foreach (Property property in Processor.Process.Properties)
                {
                    if (fieldMap.ID == property.ID)
                    {
                        // A property counts as a source only when its confidence is strictly above
                        // the threshold and its value is non-empty.
                        if (property.Confidence > Confidence && !string.IsNullOrEmpty(property.Value))
                        {
                            if(property.Type == PropertyType.Date)
                            {
                                // Parseable dates are rewritten in place in the
                                // yyyy-MM-ddTHH:mm:ssZ layout before use as a filter. Text that
                                // does not parse is left as it was and is still used as a source.
                                try
                                {
                                    DateTime output = DateTime.Parse(property.Value);
                                    property.Value = output.ToString("yyyy-MM-ddTHH:mm:ssZ");
                                }
                                catch { }

                                Sources.Add(new DXCFieldSource(fieldMap.ID, fieldMap.Column, property.Value));
                            }
                            else
                            {
                                Sources.Add(new DXCFieldSource(fieldMap.ID, fieldMap.Column, property.Value));
                            }
                        }
                        else
                        {
                            if (property.ID > 0)
                                RequiredFields.Add(fieldMap);
                        }
                    }
                }
            }

            // Every mapped field is already confident, so the step only logs and routes on.
            if (RequiredFields.Count == 0)
            {
                OnLogHistory(new AuditArgs(Title, Category, "All Field Information already availible", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                return base.Execute(ref Processor);
            }

            // Each required field gets its own query with the same filters, so three required
            // fields mean three round trips to the database.
            if (Sources.Count > 0)
            {
                string response;
                foreach (DXCField RequiredField in RequiredFields)
                {
                    foreach (Property processProperty in Processor.Process.Properties)
                    {
                        if (RequiredField.ID == processProperty.ID)
                        {
                            string result = GetSQLData(ConnectionString, TableName, Sources, RequiredField.Column);

                            if (processProperty.ID >= 1)
                            {
                                // Table-typed properties are queried but never written.
                                if (processProperty.Type != PropertyType.Table)
                                {
                                    CaptureApi captureApi = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);

                                    Ixretix.Objects.AdminField field = FieldLogic.GetField(processProperty, captureApi);
                                    if (processProperty.Type == PropertyType.Date)
                                    {
                                        // Dates are replaced by their ISO form only when Validate
                                        // accepts them against the field's format, and numbers are
                                        // unmasked only when they parse. A value that fails either
                                        // check keeps the raw database text.
                                        DateValidation validation = Validate(result, field.Format, true);
                                        if (validation.Valid) result = validation.Iso;
                                    }
                                    else if (processProperty.Type == PropertyType.Double)
                                    {
                                        if (TryParseDecimal(result, field.Format, out DecimalValidation validation, false)) result = validation.Unmasked;
                                    }

                                    // The looked-up value replaces the old one with its
                                    // coordinates cleared and confidence 100. An empty result from
                                    // GetSQLData is written the same way.
                                    FieldLogic.ClearCoordinates(processProperty);

                                    processProperty.Value = result;
                                    processProperty.Confidence = 100;
                                }
                            }
                        }
                    }
                }

                // After all lookups, system fields are refreshed and the fields are checked.
                // Invalid fields throw only when DataTypeValidation is on; otherwise the response
                // is dropped.
                SystemFields.UpdateSystemFields(Processor, SystemFields.SystemFieldTypes.DXC);

                response = FieldLogic.InvalidFields(Processor.ServiceName, Processor.Process, Processor.UID, this);
                if (!string.IsNullOrEmpty(response) && DataTypeValidation) throw new Exception(response);
            }
            else
            {
                // With no source there is nothing to filter the table by. The lookup is skipped
                // and only an audit entry with Error status is written; the process status itself
                // is not changed.
                OnLogHistory(new AuditArgs(Title, Category, "Required information missing", ProcessStatus.Error, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
            }

            OnLogHistory(new AuditArgs(Title, Category, "Ending Data Lookup", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
            return base.Execute(ref Processor);
        }

        public string GetSQLData(string DbConnectionString, string Table, List<DXCFieldSource> Sources, string Field)
        {
            SqlCommandBuilder builder = new SqlCommandBuilder();

            SqlConnection connection = new SqlConnection(DbConnectionString);

            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = $"Select top 1 {builder.QuoteIdentifier(Field)} from {builder.QuoteIdentifier(Table)} where";
            foreach (DXCFieldSource Source in Sources)
            {
                cmd.CommandText += $" {builder.QuoteIdentifier(Source.Column)} = @SourceValue{Source.ID.ToString().Replace("-", "_")} AND";

                cmd.Parameters.AddWithValue("@SourceValue" + Source.ID.ToString().Replace("-","_"), Source.Value);
            }
            // Drops the trailing space and AND left after the last filter, exactly four
            // characters.
            cmd.CommandText = cmd.CommandText.Remove(cmd.CommandText.Length - 4);
            cmd.Connection = connection;
            object result;
            try
            {
                connection.Open();
                result = cmd.ExecuteScalar();
                connection.Close();
            }
            finally
            {
                // Command and connection are disposed even when opening or the query throws; the
                // exception still reaches the caller.
                cmd.Dispose();
                connection.Dispose();
            }

            if (result != null)
                return result.ToString();

            return "";
        }
    }
}
