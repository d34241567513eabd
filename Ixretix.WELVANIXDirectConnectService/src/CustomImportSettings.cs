/*
 * Holds a workflow's import options, built from a dictionary of named Setting values in which each
 * missing key falls back to a default.
 */
using Ixretix.CustomNode;
using System.Collections.Generic;

namespace Ixretix.WELVANIXDirectConnectService
{
    public class CustomImportSettings
    {
        public bool ByFileName { get; set; }
        public List<string> DelimitedProperties { get; set; }
        public string DelimiterString { get; set; }
        public int FilterOpts { get; set; }
        public string FilterValues { get; set; }
        public bool IdleWait { get; set; }
        public bool SingleBatch { get; set; }
        public string FieldDelimiter { get; set; }
        public bool Header { get; set; }
        public List<string> Headers { get; set; }
        public bool PreserveImage { get; set; }
        public int SourceType { get; set; }
        public string StringDelimiter { get; set; }
        public ImportType ImportType { get; set; }

        /// <summary>
        /// Leaves every property at its type default (null lists and strings, false, 0). The
        /// dictionary constructor instead gives empty lists and a SourceType of 1.
        /// </summary>
        public CustomImportSettings()
        {

        }

        public CustomImportSettings(Dictionary<string, Setting> settings)
        {
            // "type" is read without a null check. If the key is present but IntValue is null,
            // reading .Value throws InvalidOperationException. The integer is cast to ImportType,
            // and a missing key gives ImportType.File.
            ImportType = settings.TryGetValue("type", out Setting setting) ? (ImportType)setting.IntValue.Value : ImportType.File;
            // For each boolean key, a missing key and a null BooleanValue both give false.
            ByFileName = settings.TryGetValue("byFileName", out Setting setting2) ? setting2.BooleanValue != null ? setting2.BooleanValue.Value : false : false;
            // String keys pass StringValue through as it is, so a present key can still yield
            // null; only a missing key gives "".
            DelimiterString = settings.TryGetValue("delimiterString", out Setting setting3) ? setting3.StringValue : "";
            // List keys likewise use ListValue as it is; only a missing key gives a new empty
            // list.
            DelimitedProperties = settings.TryGetValue("delimitedProperties", out Setting setting4) ? setting4.ListValue : new List<string>();
            SingleBatch = settings.TryGetValue("singleBatch", out Setting setting5) ? setting5.BooleanValue != null ? setting5.BooleanValue.Value : false : false;
            IdleWait = settings.TryGetValue("idleWait", out Setting setting6) ? setting6.BooleanValue != null ? setting6.BooleanValue.Value : false : false;
            FilterOpts = settings.TryGetValue("filterOpts", out Setting setting7) ? setting7.IntValue != null ? setting7.IntValue.Value : 0 : 0;
            FilterValues = settings.TryGetValue("filterValues", out Setting setting8) ? setting8.StringValue : "";
            Header = settings.TryGetValue("header", out Setting setting9) ? setting9.BooleanValue != null ? setting9.BooleanValue.Value : false : false;
            PreserveImage = settings.TryGetValue("preserveImage", out Setting setting10) ? setting10.BooleanValue != null ? setting10.BooleanValue.Value : false : false;
            FieldDelimiter = settings.TryGetValue("fieldDelimiter", out Setting setting11) ? setting11.StringValue : "";
            StringDelimiter = settings.TryGetValue("stringDelimiter", out Setting setting12) ? setting12.StringValue : "";
            Headers = settings.TryGetValue("headers", out Setting setting13) ? setting13.ListValue : new List<string>();
            // SourceType defaults to 1 both when the key is missing and when IntValue is null,
            // whereas FilterOpts defaults to 0.
            SourceType = settings.TryGetValue("sourceType", out Setting setting14) ? setting14.IntValue != null ? setting14.IntValue.Value : 1 : 1;
        }
    }
}
