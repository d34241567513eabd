/*
 * Expands brace-delimited labels in a string with values from a workflow process, then evaluates +
 * and - arithmetic over integers, decimals and dates. Parse(string, ...) repeatedly takes an
 * innermost {...} group and hands it to Parse(Match, ...), which splits it after each + or -,
 * resolves each piece (keywords, P_ properties, F_ document fields, U_ user attributes or literal
 * text) and ranks a MathType. Dates and masked decimals travel between passes as <@value@@mask@>
 * and <#value##mask#> tokens, which Math shifts, subtracts or adds before writing their masked
 * text. The loop ends when no brace group remains or a pass changes nothing.
 */
using Ixretix.Objects;
using Ixretix.Objects.Enumerations;
using Ixretix.Workflows.DataAccess;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Configuration;
using Ixretix.CaptureConnector;
using Ixretix.ApiConnector;

namespace Ixretix.Workflows.Logic
{
    /// <summary>
    /// Holds no mutable state: each call works only on its arguments and the passed process
    /// container, and each label that needs remote data builds its own API client from application
    /// settings.
    /// </summary>
    public static class ReplacementLogic
    {
        /// <summary>
        /// Keyword names; Parse(Match, ...) upper-cases each piece before looking for these wrapped
        /// in braces, so {today} and {Today} are detected as {TODAY}.
        /// </summary>
        private const string TODAY = "TODAY";
        private const string NOW = "NOW";
        private const string LASTUSERMODIFIED = "LASTUSERMODIFIED";
        private const string DOCUMENTLINK = "DOCUMENTLINK";
        private const string PROCESSID = "PROCESSID";
        /// <summary>
        /// Label prefixes, searched for as "{P_", "{F_" and "{U_" in an upper-cased piece.
        /// Parse(Match, ...) tests keywords first and then these three in this order, so a piece
        /// holding both a keyword and a prefix is handled as the keyword.
        /// </summary>
        private const string WORKFLOWPROPERTY = "P_";
        private const string SMARTSEARCHFIELD = "F_";
        private const string USERPROPERTY = "U_";

        /// <summary>
        /// Only these five keywords go through the switch in Parse(Match, ...); when one piece
        /// contains several, FirstOrDefault takes the earliest in this list order.
        /// </summary>
        private static readonly List<string> Replaceables = new List<string> { TODAY, NOW, LASTUSERMODIFIED, DOCUMENTLINK, PROCESSID };

        /// <summary>
        /// Date and time format strings, ordered from ISO 8601 forms with milliseconds or offsets
        /// down to date-only patterns (including year-day-month orders), then the standard .NET
        /// round-trip "o", sortable "s" and general "G" specifiers.
        /// </summary>
        public static readonly string[] Formats = new string[]
        {
                    "yyyy-MM-ddTHH:mm:ss.fffZ",
                    "yyyy-MM-ddTHH:mm:sszzz",
                    "yyyy-MM-ddTHH:mm:sszz",
                    "yyyy-MM-ddTHH:mm:ssZ",
                    "yyyy-MM-ddTHH:mmzzz",
                    "yyyy-MM-ddTHH:mmzz",
                    "yyyy-MM-ddTHH:mmZ",
                    "yyyy-MM-ddTHHzzz",
                    "yyyy-MM-ddTHHzz",
                    "yyyy-MM-ddTHHZ",
                    "yyyy-MM-dd",
                    "yyyy-dd-MM",
                    "yyyy-d-M",
                    "yyyy-dd-M",
                    "yyyy-d-MM",
                    "yyyy-M-dd",
                    "yyyy-MM-d",
                    "yyyy-M-d",
                    "o",
                    "s",
                    "G",
        };

        /// <summary>
        /// Does this looking value have any replacement labels
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool HasReplacements(string value)
        {
            // True when some "{" is followed by at least one character that is not a backtick and
            // later by "}". The content is not checked against known labels, so "{x}" counts while
            // "{}" does not. A null value makes Regex.IsMatch throw ArgumentNullException.
            return Regex.IsMatch(value, @"(\{[^`]+\})");
        }

        /// <summary>
        /// Parses replacement labels based on the process
        /// </summary>
        /// <param name="value">String with labels</param>
        /// <param name="process">Process object</param>
        /// <returns>Clean string with no labels</returns>
        public static string Parse(string value, Process process)
        {
            // Wraps the process in a new ProcessContainer and passes no field data, so each F_
            // label met during parsing fetches the document's field index data itself.
            return Parse(value, new ProcessContainer(process));
        }
       
        /// <summary>
        /// Parses replacement labels based on the process with pre-loaded field data
        /// </summary>
        /// <param name="value">String with labels</param>
        /// <param name="process">Process object</param>
        /// <param name="fieldData">Field data to improve performance</param>
        /// <returns>Clean string with no labels</returns>
        public static string Parse(string value, Process process, List<FieldItem> fieldData)
        {
            // Same as the overload above, but F_ lookups read the given list instead of fetching
            // field index data from the document API.
            return Parse(value, new ProcessContainer(process), fieldData);
        }

        /// <summary>
        /// Parses replacement labels based on the process container
        /// </summary>
        /// <param name="value">String with labels</param>
        /// <param name="processor">Process container object</param>
        /// <param name="fieldData">Opt. Field data to improve performance</param>
        /// <returns>Clean string with no labels</returns>
        public static string Parse(string Value, ProcessContainer Processor, List<FieldItem> fieldData = null)
        {
            // Start with the overall expression
            var matches = Regex.Match(Value, "(\\{([^{}]+)\\})");
            // Snapshot of the string at the start of each pass; if the pass ends with the same
            // text, the loop stops at the check after the next match.
            var compareResult = "";
            // Ranked type carried across all passes and fed into each label parse. It starts at
            // Character, the lowest rank, and the hierarchy never lowers it, so once any label
            // yields a date, later passes treat the whole string as date math.
            var mathType = MathType.Character;
            // Match.Value is an empty string when the pattern finds nothing, so this runs while
            // some innermost brace group (one holding no other brace) remains.
            while (!String.IsNullOrEmpty(matches.Value))
            {
                // Save for timeout thing below
                compareResult = Value;
                // Parse our replacement
                var replacement = Parse(matches, Processor, fieldData, mathType);
               
                // Check and set the bubble math type as a hierarchy, higher important than lower
                mathType = CheckMathTypeHierarchy(mathType, replacement.MathType);

                // String.Replace swaps every occurrence, so a label repeated in the text is
                // resolved once and filled in everywhere.
                Value = Value.Replace(matches.Value, replacement.ReplacementValue);
                // For any remaining things, such as our math, this needs to process
                var mathMatch = Regex.Match(Value, @"(?<=\[)([^\[\]]+)(?=\])");
                // Looks at the first [...] group; the lookarounds leave the brackets out of the
                // match, so they stay in Value. When its content no longer holds a brace it is
                // parsed as arithmetic. Example: "{PROCESSID} [10 + 5]" with process ID 42 becomes
                // "42 [10 + 5]"; the bracket content splits into "10 +" and " 5", both rank
                // Number, Math adds them and Value becomes "42 [15]".
                if (!mathMatch.Value.Contains("{") && !String.IsNullOrEmpty(mathMatch.Value))
                {
                    // [10 + 10] that would ended up here, just send it to parse
                    // The parse function eliminates outer [] as these are really for special {F_} handling
                    Value = Value.Replace(mathMatch.Value, Parse(mathMatch, Processor, fieldData, MathType.Number).ReplacementValue);
                }
                else
                {
                    // Math! Identify if value has any special math operators, we'll handle them special
                    if (!Regex.Match(Value, "(\\]|\\[|\\{|\\})").Success && !String.IsNullOrEmpty(Value) && mathType != MathType.Character)
                    {
                        // [<@2019/09/10T00:00:00.000Z@> + 10 D] The string after parse function gets pulled apart with special handling
                        if (mathType == MathType.Date || mathType == MathType.Decimal)
                        {
                            // Reached only when no bracket or brace is left anywhere in the string
                            // and the ranked type is not Character, so the whole remaining text is
                            // one expression. For dates and decimals it is cut into tokens,
                            // operators and numbers and folded by Math.
                            var sVals = new List<string>();
                            // Split [2019/01/01] - { @4}000 - 90
                            var sArray = Regex.Split(Value, @"(\<\@[^\<]+\@\>)|(\<\#[^\<]+\#\>)").Where(s => !String.IsNullOrEmpty(s)).ToArray();
                            // The first split separates whole <@...@> and <#...#> tokens, so
                            // digits and dashes inside a token never reach the number split below.
                            // Example: a date token followed by " + 2" gives the token and " + 2",
                            // and the second part splits into " + " and "2".
                            foreach (var ss in sArray)
                            {
                                // Tokens are kept whole for Math to unpack.
                                if ((ss.Contains("<@") && ss.Contains("@>")) || (ss.Contains("<#") && ss.Contains("#>")))
                                {
                                    // <@2019/01/01@@yyy/MM/dd@>
                                    sVals.Add(ss);
                                    continue;
                                }
                                else
                                {
                                    // - { 
                                    // @4
                                    // } 
                                    // 000 - 90
                                    // 000 
                                    // - 
                                    // 90
                                    sVals.AddRange(Regex.Split(ss, @"(\s?\+\s?|\s?\-\s?|\d+(?:\.\d+)?)").Where(s => !String.IsNullOrEmpty(s)).ToArray());
                                }
                            }
                            // The ranked type selects the date or decimal rules inside Math; the
                            // folded text replaces the whole string.
                            Value = Math(sVals.ToArray(), mathType);
                        }
                        else
                        {
                            // Integer mode: splitting after each + or - keeps the operator at the
                            // end of the piece before its operand. Example: "{P_Count} + 3" with
                            // Count holding 7 becomes "7 + 3", splits into "7 +" and " 3", and
                            // Math returns "10". Any other text in the string makes the integer
                            // conversion fail, and Math then returns the pieces rejoined
                            // unchanged.
                            Value = Math(Regex.Split(Value, @"(?<=[+-])"), mathType);
                        }
                        
                    }
                }
                // Searched again after all replacements and math, since nested labels such as
                // "{A{B}}" only expose the outer group once the inner one is replaced.
                matches = Regex.Match(Value, "(\\{([^{}]+)\\})");
                // Stops when a pass changed nothing, for example a P_ label naming a property the
                // process lacks, which is written back as it stands; without this the same group
                // would be matched on every pass.
                if (Value == compareResult)
                {
                    // Logging this only leads to giant logs and most stuff is intentional. Log somewhere else to debug design time errors
                    break;
                }  
            }
            
            // Labels that could not be resolved may remain in the returned text.
            return Value;
        }

        /// <summary>
        /// Parses A replacement and returns the replacement and math type for that replacement
        /// </summary>
        /// <param name="match">The match of the replacement</param>
        /// <param name="process">The process</param>
        /// <param name="fieldData">Opt. Field data to improve performance</param>
        /// <param name="mathType">The math type hierarchy</param>
        /// <returns>Replacement object that contains value and identified math type</returns>
        public static Replacement Parse(Match match, Process process, List<FieldItem> fieldData = null, MathType mathType = MathType.Number)
        {
            // Wraps the process in a new ProcessContainer; unlike the string overloads, the
            // starting MathType here defaults to Number.
            return Parse(match, new ProcessContainer(process), fieldData, mathType);
        }
       
        /// <summary>
        /// Parses A replacement and returns the replacement and math type for that replacement
        /// </summary>
        /// <param name="Match">The match of the replacement</param>
        /// <param name="Processor">The process container</param>
        /// <param name="fieldData">Opt. Field data to improve performance</param>
        /// <param name="mathType">The math type hierarchy</param>
        /// <returns>Replacement object that contains value and identified math type</returns>
        public static Replacement Parse(Match Match, ProcessContainer Processor, List<FieldItem> fieldData = null, MathType mathType = MathType.Number)
        {
            // Result for the current piece; after the loop it holds the last piece, or the folded
            // or joined expression when there were several pieces.
            var finalValue = string.Empty;
            // The exact label text inside the piece that finalValue should replace; left empty
            // when the whole piece is to be replaced.
            var toReplace = string.Empty;
            // Seperate the expression. 
            // Splits the string on all expressions besides spaces except for after a + or -
            string[] expression = Regex.Split(Match.Value, @"(?<=[+-])");
            // Clean it up and get rid of the { }
            for (var i = 0; i <= expression.Length - 1; i++)
            {
                // Reset this
                toReplace = string.Empty;

                // Replace all {TODAY} {NOW} and {LASTUSERMODIFIED}
                if (Replaceables.Any(l => expression[i].ToUpper().Contains("{" + l + "}")))
                {
                    // Rebuilt from the list entry rather than from the piece, so toReplace is
                    // always the upper-case "{NAME}" form.
                    toReplace = "{" + Replaceables.FirstOrDefault(l => expression[i].ToUpper().Contains("{" + l + "}")) + "}";
                    switch (toReplace)
                    {
                        case "{" + TODAY + "}":
                            // Date keywords rank the expression as Date and write the current UTC
                            // time as a <@...@> token in a fixed slash-separated layout; TODAY
                            // also carries "d" as its mask after "@@", which Math passes to date
                            // validation when it renders the final text.
                            mathType = MathType.Date;
                            // Suffix it @d to note it must be generated in this exact way
                            finalValue = "<@" + DateTime.Now.ToUniversalTime().ToString("yyyy/MM/ddTHH:mm:ss.fffZ") + "@@d@>";
                            break;
                        case "{" + NOW + "}":
                            mathType = MathType.Date;
                            // NOW carries no mask, so Math writes its raw value back unchanged
                            // unless arithmetic rewrites it.
                            finalValue = "<@" + DateTime.Now.ToUniversalTime().ToString("yyyy/MM/ddTHH:mm:ss.fffZ") + "@>";
                            break;
                        case "{" + PROCESSID + "}":
                            // The process ID is written as text; mathType is left as it was, so on
                            // its own this keyword adds no numeric rank.
                            var pid = Processor.Process.ID;
                            finalValue = pid.ToString();
                            break;
                        case "{" + LASTUSERMODIFIED + "}":
                            mathType = MathType.Character;
                            // Forced to Character by plain assignment rather than through the
                            // hierarchy, so a multi-piece expression holding the user name is
                            // joined as text instead of computed; DOCUMENTLINK does the same.
                            finalValue = Processor.Process.LastActionUser;
                            break;
                        case "{" + DOCUMENTLINK + "}":
                            mathType = MathType.Character;
                            // Builds a document link from the IxretixApi application setting:
                            // everything before its last "/" is kept, then the web path and the
                            // document's database, archive and document IDs are added as query
                            // values. A setting with no "/" makes LastIndexOf return -1 and
                            // Substring throw.
                            var baseUrl = ConfigurationManager.AppSettings["IxretixApi"];
                            var link = baseUrl.Substring(0, baseUrl.LastIndexOf("/"));
                            link = string.Format(link + "/ixretixweb/index.html#/direct?db={0}&a={1}&d={2}",Processor.Process.SSDocument.SSDBID,Processor.Process.SSDocument.SSArchiveID,Processor.Process.SSDocument.SSDocumentID);
                            finalValue = link;
                            break;
                        default:
                            break;
                    }
                }
                // Replace workflow properties
                else if (expression[i].ToUpper().Contains("{" + WORKFLOWPROPERTY.ToUpper()))
                {
                    // Grab all indexes for {} that may exist for P_. In some antiquated processes
                    // we get expressions like {P_Merging1(P_Claim_Date-(P_Disch_Date - P_Admit_Date ))}
                    var propName = expression[i].Substring(expression[i].ToUpper().IndexOf("{" + WORKFLOWPROPERTY.ToUpper()), expression[i].LastIndexOf("}") - expression[i].ToUpper().IndexOf("{" + WORKFLOWPROPERTY.ToUpper()) + 1);
                    
                    // Example: piece "{P_Items[2]_SUM}" gives this label; after braces and prefix
                    // are removed the name is "Items[2]_SUM", row becomes "2", the _SUM modifier
                    // is cut and the bracket part is clipped, leaving "Items".
                    toReplace = propName;
                    // Removes the leading prefix in any case, so a "P_" inside the name stays.
                    propName = StripBraces(propName);
                    var prefixIndex = propName.ToUpper().IndexOf(WORKFLOWPROPERTY.ToUpper());
                    if (prefixIndex != -1)
                        propName = propName.Remove(prefixIndex, WORKFLOWPROPERTY.Length);
                    var row = "";
                    var subrow = "";
                    // Special Modifiers for properties!
                    bool confidence = false; 
                    bool length = false;
                    bool sum = false;
                    bool avg = false;
                    // Row index is the text between the first "[" and the first "]"; a second
                    // bracket pair, found by comparing first and last "[", supplies the subrow
                    // from the last pair. Example: "Grid[1][3]" gives row "1" and subrow "3".
                    if (propName.IndexOf("[") != -1)
                    {
                        // This is a row-column property [ column ]
                        row = propName.Substring(propName.IndexOf("[") + 1, propName.IndexOf("]") - propName.IndexOf("[") - 1);
                        if (propName.IndexOf("[") != propName.LastIndexOf("["))
                        {
                            // This is a subrow, indentified by <row>_<subrow> [ subcolumn ]
                            subrow = propName.Substring(propName.LastIndexOf("[") + 1, propName.LastIndexOf("]") - propName.LastIndexOf("[") - 1);
                        }
                    }
                    // Only the first matching modifier in the order CONFIDENCE, LENGTH, SUM, AVG
                    // is applied, and the search is case-insensitive on the text from the first
                    // underscore on.
                    if (propName.Contains('_'))
                    {
                        // Expressions can contain modifiers for confidence, length, or sum/avg, so catch those if they exist
                        if (propName.Substring(propName.IndexOf("_")).ToUpper().IndexOf("_CONFIDENCE") != -1)
                        {
                            confidence = true;
                            // 11, 7 and 4 here and below are the lengths of "_CONFIDENCE",
                            // "_LENGTH", "_SUM" and "_AVG", so exactly the modifier text is cut,
                            // at its first occurrence in the name.
                            propName = propName.Remove(propName.ToUpper().IndexOf("_CONFIDENCE"), 11);
                        }
                        else if (propName.Substring(propName.IndexOf("_")).ToUpper().IndexOf("_LENGTH") != -1)
                        {
                            length = true;
                            propName = propName.Remove(propName.ToUpper().IndexOf("_LENGTH"), 7);
                        }
                        else if (propName.Substring(propName.IndexOf("_")).ToUpper().IndexOf("_SUM") != -1)
                        {
                            sum = true;
                            propName = propName.Remove(propName.ToUpper().IndexOf("_SUM"), 4);
                        }
                        else if (propName.Substring(propName.IndexOf("_")).ToUpper().IndexOf("_AVG") != -1)
                        {
                            avg = true;
                            propName = propName.Remove(propName.ToUpper().IndexOf("_AVG"), 4);
                        }
                    }
                    // Cuts from the last "[" to the end, once for a subrow and again for the row,
                    // so "Grid[1][3]" becomes "Grid"; this runs after modifier removal so a suffix
                    // after the brackets is already gone.
                    if (!String.IsNullOrEmpty(row))
                    {
                        // In case of a row property, we need to clip all the modifiers now that we have them
                        if (!String.IsNullOrEmpty(subrow))
                        {
                            propName = propName.Remove(propName.LastIndexOf("["), propName.Length - propName.LastIndexOf("["));
                        }
                        propName = propName.Remove(propName.LastIndexOf("["), propName.Length - propName.LastIndexOf("["));
                    }
                    // Properties are matched by name without regard to case; the first match wins
                    // when names differ only in case.
                    var processProperty = Processor.Process.Properties.FirstOrDefault(l => l.Name.ToUpper().Equals(propName.ToUpper()));
                    if (processProperty != null)
                    {
                        // Any failure inside, such as an index out of range, a non-numeric row or
                        // an API error, is swallowed and finalValue keeps whatever it held before
                        // the failure; the numeric default below still applies.
                        try
                        {
                            // Subrow form reads one cell of the table field; row and subrow are
                            // used as indexes, so both must be integer text.
                            if (!String.IsNullOrEmpty(subrow))
                            {
                                if (confidence)
                                {
                                    finalValue = processProperty.TableFields[Convert.ToInt32(row)][int.Parse(subrow)].Confidence.ToString();
                                }
                                else
                                {
                                    finalValue = processProperty.TableFields[Convert.ToInt32(row)][int.Parse(subrow)].Value;

                                    // Tagging as a date or decimal token happens only when the
                                    // container has a service name, because the field definition
                                    // that supplies the type and format comes from the capture
                                    // API.
                                    if (!String.IsNullOrEmpty(Processor.ServiceName))
                                    {
                                        // Global actions sign in with the process user name and
                                        // password; other process types use the service name,
                                        // thread token and UID. The same choice is repeated
                                        // wherever this class builds a CaptureApi.
                                        var api = Processor.Process.ProcessType == Process.ProcessTypes.GlobalAction ? new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password) : new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);
                                        AdminField field = new AdminField();
                                        // For a source type other than Field or Remote the freshly
                                        // built AdminField is used as it stands.
                                        if (processProperty.SourceType == Property.PropertySourceType.Field)
                                        {
                                            field = api.Requests.Field.GetField(Convert.ToInt32(row), 1);
                                        }
                                        else if (processProperty.SourceType == Property.PropertySourceType.Remote)
                                        {
                                            field = api.Requests.SSAPI.GetField(processProperty.PortalID, processProperty.DBID, Convert.ToInt32(row), Processor.ServiceName + Processor.Process.ThreadToken);
                                        }
                                        // A dated value becomes <@value@@format@> only when it
                                        // passes validation against the field's format; with no
                                        // format it becomes <@value@>. A decimal becomes
                                        // <#value##format#> only if it parses with the format, and
                                        // the format's outer braces are cut so the token carries
                                        // no {...} group for the outer loop to treat as a label.
                                        if (field.Type == "Date" && !String.IsNullOrEmpty(field.Format) && !String.IsNullOrEmpty(finalValue))
                                        {
                                            var date = Validation.Dates.Validate(processProperty.TableFields[Convert.ToInt32(row)][int.Parse(subrow)].Value, field.Format, true);
                                            if (date.Valid)
                                                finalValue = "<@" + finalValue + "@@" + field.Format + "@>";
                                        }
                                        else if (field.Type == "Date" && !String.IsNullOrEmpty(finalValue))
                                        {
                                            finalValue = "<@" + finalValue + "@>";
                                        }
                                        else if (field.Type == "Decimal" && !String.IsNullOrEmpty(field.Format) && !String.IsNullOrEmpty(finalValue) &&
                                            Validation.Decimals.TryParseDecimal(processProperty.TableFields[Convert.ToInt32(row)][int.Parse(subrow)].Value, field.Format, out Validation.Decimals.DecimalValidation d))
                                            finalValue = "<#" + finalValue + "##" + field.Format.TrimStart('{').TrimEnd('}') + "#>";
                                    }
                                }

                            }
                            else if (!String.IsNullOrEmpty(row))
                            {
                                // Row form without subrow: confidence and plain values come from
                                // MValue at that index, while length, sum and average work on the
                                // row's table fields.
                                if (confidence)
                                {
                                    finalValue = processProperty.MValue[int.Parse(row)].Confidence.ToString();
                                }
                                else if (length)
                                {
                                    // Length is the number of entries in that row's table field
                                    // list.
                                    finalValue = processProperty.TableFields[Convert.ToInt32(row)].Count().ToString();
                                }
                                else if (sum || avg)
                                {
                                    // Each value is parsed as a decimal; one unparsable value
                                    // makes the whole sum fail and leaves finalValue unchanged
                                    // ("0" later for numeric properties when empty). Example:
                                    // values 2, 3 and 7 sum to 12; with _AVG the result is 12 / 3
                                    // = 4.
                                    try
                                    {
                                        finalValue = processProperty.TableFields[Convert.ToInt32(row)].Select(x => decimal.Parse(x.Value)).Sum().ToString();
                                        if(avg)
                                        {
                                            // The count check avoids dividing by zero; an empty
                                            // list sums to 0 and stays 0.
                                            if (processProperty.TableFields[Convert.ToInt32(row)].Count() != 0)
                                                finalValue = decimal.Divide(decimal.Parse(finalValue), processProperty.TableFields[Convert.ToInt32(row)].Count()).ToString();
                                        }
                                    }
                                    catch (Exception) { }
                                }
                                else
                                {
                                    // Same tagging rules as the subrow case, but the field
                                    // definition comes from FieldLogic.GetField for the property
                                    // itself.
                                    finalValue = processProperty.MValue[int.Parse(row)].Value;
                                    if (!String.IsNullOrEmpty(Processor.ServiceName))
                                    {
                                        var api = Processor.Process.ProcessType == Process.ProcessTypes.GlobalAction ? new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password) : new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);
                                        AdminField field = FieldLogic.GetField(processProperty, api);
                                        if (field.Type == "Date" && !String.IsNullOrEmpty(field.Format) && !String.IsNullOrEmpty(finalValue))
                                        {
                                            var date = Validation.Dates.Validate(processProperty.MValue[int.Parse(row)].Value, field.Format, true);
                                            if (date.Valid)
                                                finalValue = "<@" + finalValue + "@@" + field.Format + "@>";
                                        }
                                        else if (field.Type == "Date" && !String.IsNullOrEmpty(finalValue))
                                        {
                                            finalValue = "<@" + finalValue + "@>";
                                        }
                                        else if (field.Type == "Decimal" && !String.IsNullOrEmpty(field.Format) && Validation.Decimals.TryParseDecimal(processProperty.MValue[Convert.ToInt32(row)].Value, field.Format, out Validation.Decimals.DecimalValidation d) && !String.IsNullOrEmpty(finalValue))
                                            finalValue = "<#" + finalValue + "##" + field.Format.TrimStart('{').TrimEnd('}') + "#>";
                                    }
                                }
                            }
                            else
                            {
                                // Then just a zero value
                                // Try it first to see if theres anything in multi values
                                if (confidence)
                                {
                                    // No brackets: modifiers apply to the property as a whole,
                                    // with length, sum and average taken over all of MValue.
                                    finalValue = processProperty.Confidence.ToString();
                                }
                                else if (length)
                                {
                                    finalValue = processProperty.MValue.Count().ToString();
                                }
                                else if (sum || avg)
                                {
                                    try
                                    {
                                        // Sum wont work with it because its doing aggregate stuff it doesnt understand. Throw it in a select to make it work.
                                        finalValue = processProperty.MValue.Select(x => decimal.Parse(x.Value)).Sum().ToString();
                                        if (avg)
                                        {
                                            if (processProperty.MValue.Count() != 0)
                                                finalValue = decimal.Divide(decimal.Parse(finalValue), processProperty.MValue.Count()).ToString();
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                else
                                {
                                    // Plain value is the first multi-value entry when MValue has
                                    // any, otherwise the single Value; the date and decimal checks
                                    // below validate the same choice.
                                    finalValue = processProperty.MValue != null && processProperty.MValue.Count > 0 ? processProperty.MValue[0].Value : processProperty.Value;
                                    if (!String.IsNullOrEmpty(Processor.ServiceName))
                                    {
                                        var api = Processor.Process.ProcessType == Process.ProcessTypes.GlobalAction ? new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password) : new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);
                                        AdminField field = FieldLogic.GetField(processProperty, api);
                                        if (field.Type == "Date" && !String.IsNullOrEmpty(field.Format) && !String.IsNullOrEmpty(finalValue))
                                        {
                                            var date = Validation.Dates.Validate(processProperty.MValue != null && processProperty.MValue.Count > 0 ? processProperty.MValue[0].Value : processProperty.Value, field.Format, true);
                                            if (date.Valid)
                                                finalValue = "<@" + finalValue + "@@" + field.Format + "@>";
                                        }
                                        else if (field.Type == "Date" && !String.IsNullOrEmpty(finalValue))
                                        {
                                            finalValue = "<@" + finalValue + "@>";
                                        }
                                        else if (field.Type == "Decimal" && !String.IsNullOrEmpty(field.Format) && Validation.Decimals.TryParseDecimal(processProperty.MValue != null && processProperty.MValue.Count > 0 ? processProperty.MValue[0].Value : processProperty.Value, field.Format, out Validation.Decimals.DecimalValidation d) && !String.IsNullOrEmpty(finalValue))
                                            finalValue = "<#" + finalValue + "##" + field.Format.TrimStart('{').TrimEnd('}') + "#>";
                                    }
                                }
                            }
                        }
                        catch { }

                        // Handle nulled zero values, but only for numeric columns
                        if (String.IsNullOrEmpty(finalValue) && (processProperty.Type == PropertyType.Number || processProperty.Type == PropertyType.Decimal))
                        {
                            // Empty results become "0" for Number and Decimal properties so
                            // arithmetic still has an operand; other property types stay empty.
                            finalValue = "0";
                        }

                        // The property's declared type, not the text just produced, is what raises
                        // the rank.
                        var modifierValueType = ParseType(processProperty);
                        mathType = CheckMathTypeHierarchy(mathType, modifierValueType);
                    }
                    else
                    {
                        // We're here because the workflow property went to a run with no values, or, the Property does not exist anymore
                        // Basically, we want to fire out
                        finalValue = expression[i];
                    }
                }
                else if (expression[i].ToUpper().Contains("{" + SMARTSEARCHFIELD.ToUpper()))
                {
                    // Lookup fields by field name, a bit slow, need fieldData
                    var fieldName = expression[i].Substring(expression[i].ToUpper().IndexOf("{" + SMARTSEARCHFIELD.ToUpper()), expression[i].LastIndexOf("}") - expression[i].ToUpper().IndexOf("{" + SMARTSEARCHFIELD.ToUpper()) + 1);
                    // Same label extraction as for P_ labels: the text from "{F_" to the last "}"
                    // is the label to replace, and the name is what remains after braces and the
                    // first "F_" are removed.
                    toReplace = fieldName;
                    fieldName = StripBraces(fieldName);
                    var prefixIndex = fieldName.ToUpper().IndexOf(SMARTSEARCHFIELD.ToUpper());
                    if (prefixIndex != -1)
                        fieldName = fieldName.Remove(prefixIndex, SMARTSEARCHFIELD.Length);
                    // Finds the portal configured on the process's workflow, through the capture
                    // API, and opens a document API client on it; these calls sit outside the try,
                    // so their failures go straight to the caller.
                    var wm = new DataAccess.Workflows();
                    var capture = Processor.Process.ProcessType == Process.ProcessTypes.GlobalAction ? new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password) : new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);
                    var portal = capture.Requests.Portals.GetPortalConnectionInformation(wm.GetWorkflowById(Processor.Process.WorkflowID).GSPortalID);
                    var ssapi = new IxretixApi(portal, true);
                    var license = string.Empty;
                    // We need to specify the multivalue id thats in use as some SS fields could be dependent and in other rows
                    try
                    {
                        // The process license token is passed to each document API call below.
                        license = Processor.Process.LicenseToken;
                        var secureId = ssapi.Requests.Documents.GetDocumentSecureID(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID, license);
                        var compatibleFields = ssapi.Requests.Databases.GetAllFields(Processor.Process.SSDocument.SSDBID, license);
                        // Fields are matched by name without regard to case. An unknown name
                        // leaves field null, and reading field.ID then raises the
                        // NullReferenceException handled in the catch.
                        var field = compatibleFields.Where(f => f.Name.ToUpper().Equals(fieldName.ToUpper())).FirstOrDefault();
                        var fieldID = field.ID;
                        // Need to get the math type of the field
                        var fieldMathType = ParseType(field);
                        // The field's own type raises the rank before its value is read, so even
                        // an empty value affects how the expression is computed.
                        mathType = CheckMathTypeHierarchy(mathType, fieldMathType);
                        // Index data is fetched only when the caller gave none. Assigning the
                        // parameter changes only this call's copy, so the fetched list is not
                        // handed back to Parse(string, ...) and the next F_ label fetches again.
                        if (fieldData == null) fieldData = ssapi.Requests.Documents.GetFieldIndexData(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID, license, secureId);
                        // The value is matched by field ID; a field with no stored data falls to
                        // the else branch.
                        var fDatum = fieldData.FirstOrDefault(f => f.ID.Equals(fieldID));
                        if (fDatum != null)
                        {
                            // For multi-value fields only the first value is used.
                            if (fDatum.MVAL.Count > 0)
                            {
                                finalValue = fDatum.MVAL[0];
                            }
                            else
                            {
                                finalValue = fDatum.VAL;
                            }
                            // Strip null zero vals
                            if (String.IsNullOrEmpty(finalValue) && (field.Type == (int)FolderFieldType.Numeric || field.Type == (int)FolderFieldType.Floating))
                            {
                                // Numeric and Floating fields with no value become "0", as for P_
                                // properties.
                                finalValue = "0";
                            }
                            // Tags follow the P_ rules, using the field's Mask in place of a
                            // format.
                            if (field.Type == (int)FolderFieldType.DateTime && !String.IsNullOrEmpty(field.Mask) && !String.IsNullOrEmpty(finalValue))
                            {
                                var date = Validation.Dates.Validate(finalValue, field.Mask, true);
                                if (date.Valid)
                                    finalValue = "<@" + finalValue + "@@" + field.Mask + "@>";
                            }
                            else if (field.Type == (int)FolderFieldType.DateTime && !String.IsNullOrEmpty(finalValue))
                            {
                                finalValue = "<@" + finalValue + "@>";
                            }
                            else if (field.Type == (int)FolderFieldType.Floating && !String.IsNullOrEmpty(field.Mask) && Validation.Decimals.TryParseDecimal(finalValue, field.Mask, out Validation.Decimals.DecimalValidation d) && !String.IsNullOrEmpty(finalValue))
                                finalValue = "<#" + finalValue + "##" + field.Mask.TrimStart('{').TrimEnd('}') + "#>";
                        }
                        else
                        {
                            // No data for the field: numeric types get "0", and the date branches
                            // cannot fire because they need a non-empty value.
                            finalValue = string.Empty;
                            // Strip null zero vals
                            if (String.IsNullOrEmpty(finalValue) && (field.Type == (int)FolderFieldType.Numeric || field.Type == (int)FolderFieldType.Floating))
                            {
                                finalValue = "0";
                            }
                            if (field.Type == (int)FolderFieldType.DateTime && !String.IsNullOrEmpty(field.Mask) && !String.IsNullOrEmpty(finalValue))
                            {
                                var date = Validation.Dates.Validate(finalValue, field.Mask, true);
                                if (date.Valid)
                                    finalValue = "<@" + finalValue + "@@" + field.Mask + "@>";
                            }
                            else if (field.Type == (int)FolderFieldType.DateTime && !String.IsNullOrEmpty(finalValue))
                            {
                                finalValue = "<@" + finalValue + "@>";
                            }
                            else if (field.Type == (int)FolderFieldType.Floating && !String.IsNullOrEmpty(field.Mask) && Validation.Decimals.TryParseDecimal(finalValue, field.Mask, out Validation.Decimals.DecimalValidation d) && !String.IsNullOrEmpty(finalValue))
                                finalValue = "<#" + finalValue + "##" + field.Mask.TrimStart('{').TrimEnd('}') + "#>";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Status is set on the shared Process before rethrowing, so whoever
                        // handles the exception sees it already changed.
                        if (ex is LicenseExpiredException)
                        {
                            Processor.Process.Status = 5;
                            throw;
                        }

                        // Also reached when no field matches the name; the label is then replaced
                        // by the bare field name without braces or prefix.
                        if (ex is NullReferenceException)
                        {
                            // Probably an issue with SS not being ready, just return the expression
                            finalValue = fieldName;
                        }
                        else
                        {
                            // Each other error propagates and aborts the whole Parse call.
                            throw;
                        }
                    }
                }
                else if(expression[i].ToUpper().Contains("{" + USERPROPERTY.ToUpper()))
                {
                    // Replace emails and mobiles
                    var exp = expression[i].ToLower();
                    // When the piece begins with the label, index 3 is just past "{u_" and the
                    // user part runs to the last underscore, so user names may contain
                    // underscores. Example: "{U_someone_EMAIL}" gives user "someone" and value
                    // "email".
                    var user = exp.Substring(3, (exp.LastIndexOf('_') - 3)).ToLower();
                    // Attribute name after the last underscore with the closing brace removed;
                    // only "email" and "mobile" are recognised.
                    var value = exp.Substring(exp.LastIndexOf("_") + 1).Replace("}","").ToLower();
                    try
                    {
                        // Should use this connection as its a link to the currently logged in Step user context which is an accurate permission follower
                        var api = Processor.Process.ProcessType == Process.ProcessTypes.GlobalAction ? new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password) : new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);

                        // Looked up through the capture API with the same credential choice as the
                        // other lookups; any failure is swallowed by the empty catch.
                        var user_ = api.Requests.Users.GetUser(user);
                        // A null attribute or an unrecognised attribute name falls through and the
                        // piece is kept as written.
                        if ((value == "mobile" && user_.Mobile != null) || (value == "email" && user_.Email != null))
                        {
                            switch (value)
                            {
                                case "email":
                                    finalValue = user_.Email;
                                    break;
                                case "mobile":
                                    finalValue = user_.Mobile;
                                    break;
                            }                                
                            // Returning here skips the remaining pieces and the join below, so the
                            // whole match becomes just the email or mobile number.
                            return new Replacement(finalValue, mathType);
                        }
                        finalValue = expression[i];
                    }
                    catch (Exception)
                    {
                        // Do nothing. Let the clean up happen below. It's not an error and logging it would only flood the logs in normal use.
                    }
                }
                // Now its a clean string or math only. Help build the math type
                else
                {
                    // Normally we would just return expression[i] for this, but this is seeing if anything in the clean {} labels is a Decimal/Int/Date for math compatibility
                    if (!String.IsNullOrEmpty(expression[i].Replace("+","").Replace("-", "").Trim()))
                    {
                        // Literal pieces: operators and spaces are stripped, then the text is
                        // tried as int, decimal and date in that order and the first success picks
                        // the rank. Example: "12" is Number, "12.5" Decimal, text that only
                        // DateTime.TryParse accepts is Date, anything else Character, which never
                        // changes the rank.
                        MathType stringType;
                        if (int.TryParse(expression[i].Replace("+", "").Replace("-", "").Trim(), out int iOut))
                        {
                            stringType = MathType.Number;
                        }
                        else if (decimal.TryParse(expression[i].Replace("+", "").Replace("-", "").Trim(), out decimal dOut))
                        {
                            stringType = MathType.Decimal;
                        }
                        else if (DateTime.TryParse(expression[i].Replace("+", "").Replace("-", "").Trim(), out DateTime tOut))
                        {
                            stringType = MathType.Date;
                        }
                        else
                        {
                            stringType = MathType.Character;
                        }
                        mathType = CheckMathTypeHierarchy(mathType, stringType);
                    }
                    // The literal piece is kept as it is, operator included, for the join or math
                    // below.
                    finalValue = expression[i];
                }

                // With a label found, only that label inside the piece is replaced, keeping any
                // other text around it in the piece.
                if (toReplace != String.Empty)
                {
                    expression[i] = expression[i].Replace(toReplace, finalValue);
                    finalValue = expression[i];
                }
                else
                {
                    // Otherwise the whole piece becomes finalValue.
                    expression[i] = finalValue;
                }
                // finalValue ends each iteration equal to the piece, so a single-piece expression
                // returns it directly.
                finalValue = expression[i];
            }
            // We need to have math do some addition in case we have date + property sometimes
            if (expression.Length > 1)
            {
                // A single piece is returned as it is; several pieces are joined as text when the
                // rank is Character and computed by Math otherwise.
                if (mathType == MathType.Character)
                {
                    // Dont do math if strings are present
                    finalValue = String.Join(null, expression);
                }
                else
                {
                    finalValue = Math(expression, mathType);
                }
            }
            // The rank returned is the one reached over all pieces, which the outer loop merges
            // into its own.
            var replacement = new Replacement(finalValue, mathType);

            return replacement;
        }
     
        // Process something [dec/date] with math
        private static string Math(string[] Expression, MathType Type)
        {
            // folded collects the output text from left to right for date and decimal math.
            string folded;
            string output = "";
            switch (Type)
            {
                case MathType.Decimal:
                case MathType.Date:
                    folded = "";
                    // Pieces are edited in place: after a combination the result overwrites
                    // pieces[z], the operator and operand are removed and z is stepped back, so
                    // the same index is examined again and chains such as date + 1 + 2 fold left
                    // to right.
                    var pieces = Expression.ToList();



                    for (var z = 0; z < pieces.Count; z++)
                    {
                        // Date token: <@value@> or <@value@@mask@>.
                        if (pieces[z].StartsWith("<@") && pieces[z].EndsWith("@>"))
                        {
                            // Strips the markers and splits on "@@" into the raw value and, when
                            // present, its mask.
                            var tokens = pieces[z].TrimEnd('>').TrimStart('<').Trim('@').Split(new string[] { "@@" }, StringSplitOptions.None);
                            // Text written out if nothing combines with this date: the masked
                            // rendering when a mask exists, else the raw value.
                            var resultToken = tokens.Length > 1 ? Validation.Dates.Validate(tokens[0], tokens[1], true).Masked : tokens[0];
                            // Combining needs both an operator at z + 1 and an operand at z + 2.
                            if (z + 2 < pieces.Count)
                            {
                                // [<@2019-08-28T00:00:00.000Z@> - 3]
                                if (z + 3 < pieces.Count && !pieces[z + 3].StartsWith("<#") && !pieces[z + 3].StartsWith("<@") && pieces[z + 2].Trim(' ') == "-" && (pieces[z + 1].Trim(' ') == "-" || pieces[z + 1].Trim(' ') == "+"))
                                {
                                    pieces[z + 2] = pieces[z + 2] + pieces[z + 3];
                                    pieces.RemoveAt(z + 3);
                                }
                                // The date arithmetic works from the raw value, read with the
                                // token's mask when it has one.
                                var dDate = Validation.Dates.Validate(tokens[0], tokens.Length > 1 ? tokens[1] : "", true).GetDateTime();
                                // A plain number after the date counts as days and may be
                                // fractional; + adds them and - subtracts them.
                                if (double.TryParse(pieces[z + 2].Trim(' '), out double doubleOut))
                                {

                                    if (pieces[z + 1].Trim(' ') == "-")
                                        dDate = dDate.AddDays(doubleOut * -1);
                                    else if (pieces[z + 1].Trim(' ') == "+")
                                        dDate = dDate.AddDays(doubleOut);
                                    else
                                    {
                                        // Any other operator leaves the date unchanged and appends
                                        // its text; the operator and operand are appended as they
                                        // stand on later iterations.
                                        folded += resultToken;
                                        continue;
                                    }
                                    // The higher index is removed first so the lower one still
                                    // points at the operator.
                                    pieces.RemoveAt(z + 2); pieces.RemoveAt(z + 1);
                                    var dateString = tokens.Length > 1 ? "@@" + tokens[1] + "@>" : "@>";
                                    // The shifted date is written as a new token in UTC, keeping
                                    // the original mask, so later steps and the final rendering
                                    // still apply it.
                                    pieces[z] = "<@" + dDate.ToUniversalTime().ToString("yyyy/MM/ddTHH:mm:ss.fffZ") + dateString;
                                    z--;
                                    continue;
                                }
                                else if (pieces[z + 2].StartsWith("<#") && pieces[z + 2].EndsWith("#>") && (pieces[z + 1].Trim(' ') == "-" || pieces[z + 1].Trim(' ') == "+"))
                                {
                                    // Handle <@ Date @> + <# Number #>
                                    var tokens2 = pieces[z + 2].TrimEnd('>').TrimStart('<').Trim('#').Split(new string[] { "##" }, StringSplitOptions.None);
                                    Validation.Decimals.TryParseDecimal(tokens2[0], tokens2[1], out Validation.Decimals.DecimalValidation vOut);
                                    var dOut = Convert.ToDouble(tokens2[0]);
                                    if (pieces[z + 1].Trim(' ') == "-")
                                        dDate = dDate.AddDays(dOut * -1);
                                    else if (pieces[z + 1].Trim(' ') == "+")
                                        dDate = dDate.AddDays(dOut);

                                    pieces.RemoveAt(z + 2); pieces.RemoveAt(z + 1);
                                    var dateString = tokens.Length > 1 ? "@@" + tokens[1] + "@>" : "@>";
                                    pieces[z] = "<@" + dDate.ToUniversalTime().ToString("yyyy/MM/ddTHH:mm:ss.fffZ") + dateString;
                                    z--;
                                    continue;
                                }
                                else if (pieces[z + 2].StartsWith("<@") && pieces[z + 2].EndsWith("@>") && pieces[z + 1].Trim(' ') == "-")
                                {
                                    // Handle date difference
                                    var tokens2 = pieces[z + 2].TrimEnd('>').TrimStart('<').Trim('@').Split(new string[] { "@@" }, StringSplitOptions.None);
                                    var dDate2 = Validation.Dates.Validate(tokens2[0], tokens2.Length > 1 ? tokens2[1] : "", true).GetDateTime();
                                    // Date minus date gives the difference in days as text, which
                                    // may be fractional; the tenth of a month minus the first at
                                    // the same time of day gives 9. z is not stepped back, so the
                                    // number is final and the scan continues after the two
                                    // consumed pieces.
                                    folded += (dDate - dDate2).TotalDays.ToString();
                                    pieces.RemoveAt(z + 2); pieces.RemoveAt(z + 1);
                                    continue;
                                }
                            }
                            // Nothing can combine: a date followed by + and another date, or with
                            // fewer than two pieces after it, is written out in its final form.
                            folded += resultToken;
                            continue;
                        }
                        else if (pieces[z].StartsWith("<#") && pieces[z].EndsWith("#>"))
                        {
                            // Handle <# Number #> followed by math
                            var tokens = pieces[z].TrimEnd('>').TrimStart('<').Trim('#').Split(new string[] { "##" }, StringSplitOptions.None);
                            // Decimal token: <#value##mask#>; each producer in this class writes
                            // the "##" mask part, so tokens[1] exists.
                            Validation.Decimals.TryParseDecimal(tokens[0], tokens[1], out Validation.Decimals.DecimalValidation vOut);
                            // Arithmetic uses the raw value as a double; the mask only shapes the
                            // text that is finally written.
                            var dOut = Convert.ToDouble(tokens[0]);
                            if (z + 2 < pieces.Count)
                            {
                                // Same minus merge as for dates, except that a following date
                                // token does not block it.
                                if (z + 3 < pieces.Count && !pieces[z + 3].StartsWith("<#") && pieces[z + 2].Trim(' ') == "-" && (pieces[z + 1].Trim(' ') == "-" || pieces[z + 1].Trim(' ') == "+"))
                                {
                                    pieces[z + 2] = pieces[z + 2] + pieces[z + 3];
                                    pieces.RemoveAt(z + 3);
                                }
                                // Number after the decimal: the sum or difference replaces the
                                // token with the first token's mask and the index is re-examined.
                                // Example: <#10.5##mask#>, " + ", "2" becomes <#12.5##mask#>.
                                if (double.TryParse(pieces[z + 2].Trim(' '), out double doubleOut))
                                {
                                    if (pieces[z + 1].Trim(' ') == "-")
                                        dOut -= doubleOut;
                                    else if (pieces[z + 1].Trim(' ') == "+")
                                        dOut += doubleOut;
                                    else
                                    {
                                        folded += vOut.Masked;
                                        continue;
                                    }
                                    pieces.RemoveAt(z + 2); pieces.RemoveAt(z + 1);
                                    pieces[z] = "<#" + dOut + "##" + tokens[1] + "#>";
                                    z--;
                                    continue;
                                }
                                else if (pieces[z + 2].StartsWith("<#") && pieces[z + 2].EndsWith("#>") && (pieces[z + 1].Trim(' ') == "-" || pieces[z + 1].Trim(' ') == "+"))
                                {
                                    // Handle <# Number #> + <# Number #>
                                    var tokens2 = pieces[z + 2].TrimEnd('>').TrimStart('<').Trim('#').Split(new string[] { "##" }, StringSplitOptions.None);
                                    // Two decimal tokens combine with the first token's mask; the
                                    // second mask is ignored.
                                    Validation.Decimals.TryParseDecimal(tokens2[0], tokens2[1], out Validation.Decimals.DecimalValidation v2Out);
                                    var d2Out = Convert.ToDouble(tokens2[0]);

                                    if (pieces[z + 1].Trim(' ') == "-")
                                        dOut -= d2Out;
                                    else if (pieces[z + 1].Trim(' ') == "+")
                                        dOut += d2Out;
                                    pieces.RemoveAt(z + 2); pieces.RemoveAt(z + 1);
                                    pieces[z] = "<#" + dOut + "##" + tokens[1] + "#>";
                                    z--;
                                    continue;
                                }
                            }
                            // Written out in its masked form when nothing follows that can
                            // combine.
                            folded += vOut.Masked;
                            continue;
                        }
                        // Nothing else to do. If a number, spit it NEXT TO something thats token parsed and farther ahead in the expression
                        else if (Type == MathType.Decimal && double.TryParse(pieces[z], out double number))
                        {
                            // Bare number, decimal mode only: the try keeps a conversion failure
                            // from stopping the fold, appending the piece as it stands instead.
                            try
                            {
                                // Needs an operator and an operand after the number; otherwise the
                                // number is appended as it is.
                                if (z + 2 < pieces.Count && (pieces[z + 1].Trim(' ') == "-" || pieces[z + 1].Trim(' ') == "+"))
                                {
                                    // Apparently tokenization will poop on negative values for decimal. Here we double check previous value
                                    if (folded.EndsWith("-"))
                                    {
                                        // Make the next number negative instead.
                                        number *= -1;
                                        // A "-" already appended to folded is taken back and
                                        // applied to this number. Example: pieces "-", "5", " + ",
                                        // "2": the "-" is first appended, then at "5" it is
                                        // removed, -5 + 2 gives -3, the index is re-examined and
                                        // "-3" is written.
                                        folded = folded.TrimEnd().Remove(folded.TrimEnd().Length - 1);
                                    }

                                    if (z + 3 < pieces.Count && !pieces[z + 3].StartsWith("<#") && pieces[z + 2].Trim(' ') == "-" && (pieces[z + 1].Trim(' ') == "-" || pieces[z + 1].Trim(' ') == "+"))
                                    {
                                        pieces[z + 2] = pieces[z + 2] + pieces[z + 3];
                                        pieces.RemoveAt(z + 3);
                                    }

                                    // The result replaces the number as plain text and the index
                                    // is re-examined, so longer chains keep folding.
                                    if (double.TryParse(pieces[z + 2].Trim(' '), out double doubleOut))
                                    {
                                        if (pieces[z + 1].Trim(' ') == "-")
                                            number -= doubleOut;
                                        else if (pieces[z + 1].Trim(' ') == "+")
                                            number += doubleOut;
                                        else
                                        {
                                            folded += number.ToString();
                                            continue;
                                        }
                                        pieces.RemoveAt(z + 2); pieces.RemoveAt(z + 1);
                                        pieces[z] = number.ToString();
                                        z--;
                                        continue;
                                    }
                                    else if (pieces[z + 2].StartsWith("<#") && pieces[z + 2].EndsWith("#>"))
                                    {
                                        // Handle <# Number #> + <# Number #>
                                        var tokens2 = pieces[z + 2].TrimEnd('>').TrimStart('<').Trim('#').Split(new string[] { "##" }, StringSplitOptions.None);
                                        // A decimal token after a bare number is added in as a
                                        // plain number; the token's mask is dropped from the
                                        // result.
                                        Validation.Decimals.TryParseDecimal(tokens2[0], tokens2[1], out Validation.Decimals.DecimalValidation v2Out);
                                        var d2Out = Convert.ToDouble(tokens2[0]);

                                        if (pieces[z + 1].Trim(' ') == "-")
                                            number -= d2Out;
                                        else if (pieces[z + 1].Trim(' ') == "+")
                                            number += d2Out;
                                        pieces.RemoveAt(z + 2); pieces.RemoveAt(z + 1);
                                        pieces[z] = number.ToString();
                                        z--;
                                        continue;
                                    }

                                }
                                else
                                {
                                    folded += pieces[z].ToString();
                                    continue;
                                }

                            }
                            catch (Exception)
                            {
                                // On failure the piece is appended unchanged and the scan moves
                                // on.
                                folded += pieces[z];
                                continue;
                            }
                        }
                        else
                        {
                            // Operators, text and, in date mode, bare numbers not consumed by a
                            // preceding date are appended unchanged.
                            folded += pieces[z];
                            continue;
                        }

                    }
                    // Output is the concatenation of all folded parts; unconsumed operators and
                    // spacing are kept.
                    output = folded;
                    break;
                case MathType.Number:
                    try
                    {
                        // Integer mode: each + and - is stripped before conversion, and the
                        // operator applied to the next value is read from the piece it ends.
                        // Example: "5 +", " 3 -", " 2" gives 5 + 3 - 2 = 6.
                        var returnVal = Convert.ToInt32(Expression[0].Replace("+", "").Replace("-", ""));
                        for (var i = 0; i < Expression.Length - 1; i++)
                        {
                            var nextVal = Convert.ToInt32(Expression[i + 1].Replace("+", "").Replace("-", ""));
                            // A piece containing both signs is treated as subtraction because "-"
                            // is checked first; a piece with neither applies nothing, so the next
                            // value is skipped.
                            if (Expression[i].Contains("-"))
                            {
                                returnVal = returnVal - nextVal;
                            }
                            else if (Expression[i].Contains("+"))
                            {
                                returnVal = returnVal + nextVal;
                            }

                        }
                        output = returnVal.ToString();
                    }
                    catch (Exception)
                    {
                        // Any non-integer piece or an Int32 overflow returns the pieces rejoined,
                        // which restores the text as it was.
                        output = String.Join(null, Expression);
                    }
                    break;
                default:
                    // Character and any other type: no arithmetic, the pieces are rejoined.
                    output = String.Join(null, Expression);
                    break;
            }
            return output;
        }
      
        // Helper removes first { and last }
        private static string StripBraces(string Expression)
        {
            // Removes every "{" and "}" in the text, not only the outer pair, so "{P_A{B}}"
            // becomes "P_AB".
            Expression = Expression.Replace("{", "");
            Expression = Expression.Replace("}", "");
            return Expression;
        }
      
        // Translation between types
        private static MathType ParseType(Property ProcessProperty)
        {
            // Maps a workflow property's declared type to a rank; unknown types count as
            // Character, which never raises the rank.
            switch (ProcessProperty.Type)
            {
                case PropertyType.Character:
                    return MathType.Character;
                case PropertyType.Number:
                    return MathType.Number;
                case PropertyType.Date:
                    return MathType.Date;
                case PropertyType.Decimal:
                    return MathType.Decimal;
                default:
                    return MathType.Character;
            }
        }
        private static MathType ParseType(Field SSField)
        {
            // Maps a document field's numeric type code through FolderFieldType for text, numeric,
            // date-time and floating fields; any other code counts as Character.
            switch (SSField.Type)
            {
                case (int)FolderFieldType.Text:
                    return MathType.Character;
                case (int)FolderFieldType.Numeric:
                    return MathType.Number;
                case (int)FolderFieldType.DateTime:
                    return MathType.Date;
                case (int)FolderFieldType.Floating:
                    return MathType.Decimal;
                default:
                    return MathType.Character;
            }
        }
        /// <summary>
        /// Ranks Date over Decimal over Number over Character, independent of the enum's numeric
        /// values (Decimal is 4, Date 3). Example: current Number with new Decimal gives Decimal;
        /// current Date with new Decimal stays Date; a new Character never changes the current
        /// type.
        /// </summary>
        private static MathType CheckMathTypeHierarchy(MathType mathType, MathType newType)
        {
            // A character will change to any of these types if its ever set, this is kind of reverse thinking
            switch (newType)
            {
                case MathType.Date:
                    mathType = newType;
                    break;
                case MathType.Decimal:
                    if (mathType != MathType.Date)
                    {
                        mathType = newType;
                    }
                    break;
                case MathType.Number:
                    if (mathType == MathType.Character)
                    {
                        mathType = newType;
                    }
                    break;
            }
            return mathType;
        }

        /// <summary>
        /// Pattern for math type
        /// </summary>
        public enum MathType
        {
            /// <summary>
            /// The numeric values carry no ordering used here; merging precedence lives in
            /// CheckMathTypeHierarchy.
            /// </summary>
            Character = 1,
            Number = 2,
            Date = 3,
            Decimal = 4
        }

        /// <summary>
        /// Replacement result
        /// </summary>
        public class Replacement
        {
            /// <summary>
            /// The final product
            /// </summary>
            public String ReplacementValue
            {
                get;
                set;
            }
            /// <summary>
            /// The math type determined
            /// </summary>
            public MathType MathType
            {
                get;
                set;
            }
            /// <summary>
            /// Pairs a replacement text with the rank it reached; both properties stay settable
            /// after construction.
            /// </summary>
            public Replacement(String ReplacementValue, MathType MathType)
            {
                this.ReplacementValue = ReplacementValue;
                this.MathType = MathType;
            }
        }
    }
}
