/*
 * Validates decimal text against an optional mask and returns both the parsed value and a display
 * string built from the mask. ValidateDecimal strips outer braces from the mask and classifies it.
 * It then parses the input with the current culture, with a cloned culture adjusted by the mask,
 * or with a set of currency cultures, in the order the assumeMasked flag picks. Results come back
 * in DecimalValidation, whose Unmasked text is written and read back with the current culture. The
 * list of specific cultures and the ISO currency code table are built lazily on first use and
 * shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixretix.Validation
{
    public static class Decimals
    {

        /// <summary>
        /// Style for the plain, unmasked form: optional sign, surrounding whitespace and a decimal
        /// point only, so text with group separators or currency symbols fails here and falls to
        /// the mask-specific parse.
        /// </summary>
        private static readonly NumberStyles modelStyle = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
        /// <summary>
        /// One standard format letter with an optional precision from 0 to 99, e.g. n2 or X8.
        /// </summary>
        private static readonly Regex nativeFormatRegex = new Regex(@"^[cdefgnprxCDEFGNPRX]([1-9]?[0-9])?$");
        /// <summary>
        /// Custom mask shape: an optional leading symbol, an optional group separator between runs
        /// of #, a # run whose length is the group size, then an optional decimal separator
        /// followed by a run of # or 0 whose length is the decimal count. DecimalFormat reads the
        /// capture groups by number, so renumbering them breaks it.
        /// </summary>
        private static readonly Regex proprietaryFormatRegex = new Regex("^([^#]+)?(?:#+((?!\\1#)[^#]+))??(#+)(?:((?!(?:\\1|\\2)[#0])[^#0]+)(?:(#+)$|(0+)$))?$");
        /// <summary>
        /// A single Unicode currency-symbol character, such as $ or €.
        /// </summary>
        private static readonly Regex currencySymbolRegex = new Regex(@"^\p{Sc}$");
        /// <summary>
        /// Specific cultures only, because GetCurrencyCodeDictionary builds a RegionInfo from each
        /// name.
        /// </summary>
        private static readonly Lazy<IEnumerable<CultureInfo>> Cultures = new Lazy<IEnumerable<CultureInfo>>(() => CultureInfo.GetCultures(CultureTypes.SpecificCultures));
        /// <summary>
        /// Maps each ISO currency code to a region's symbol.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> CurrencyCodes = new Lazy<Dictionary<string, string>>(() => GetCurrencyCodeDictionary());
        
        /// <summary>
        /// A default instance is valid with empty strings, which is what empty input returns.
        /// </summary>
        public class DecimalValidation
        {
            internal DecimalValidation()
            {
                Valid = true;
                Unmasked = "";
                Masked = "";
            }
            internal DecimalValidation(bool valid) : this() { Valid = valid; }
            /// <summary>
            /// Masked falls back to the current-culture text of the value.
            /// </summary>
            internal DecimalValidation(decimal unmasked) : this(unmasked, unmasked.ToString(CultureInfo.CurrentCulture)) { }
            internal DecimalValidation(decimal unmasked, string masked) : this()
            {
                Unmasked = unmasked.ToString(CultureInfo.CurrentCulture);
                Masked = masked;
            }

            public bool Valid { get; set; }
            public string Unmasked { get; set; }
            public string Masked { get; set; }
            /// <summary>
            /// Parses Unmasked with the same culture that wrote it, so the round trip is exact. For
            /// the empty-input result Unmasked is empty, and Parse throws FormatException.
            /// </summary>
            public decimal GetDecimal()
            {
                if (!Valid) throw new InvalidOperationException("Cannot generate a decimal from an invalid DecimalValidation object");
                return decimal.Parse(Unmasked, modelStyle, CultureInfo.CurrentCulture);
            }
        }
        /// <summary>
        /// Culture settings derived from a custom mask. Worked example: $#,###.00 gives symbol $,
        /// group separator comma, group size 3, decimal separator point and 2 decimal digits, so
        /// Format uses the c specifier.
        /// </summary>
        private class DecimalFormat
        {
            public DecimalFormat(string mask)
            {
                Match match = proprietaryFormatRegex.Match(mask);
                string symbol = match.Groups[1].Success ? match.Groups[1].Value : "";
                string group = match.Groups[2].Success ? match.Groups[2].Value : "";
                int size = match.Groups[3].Length;
                string symbolDecimal = match.Groups[4].Success ? match.Groups[4].Value : "";
                bool fixedDecimals = match.Groups[6].Success;
                // A 0 run takes precedence, and a # run after the separator also sets the count.
                // With no separator part the count stays null and the culture default stands.
                int? decimals = match.Groups[6].Success ? match.Groups[6].Length : (match.Groups[5].Success ? match.Groups[5].Length : (int?)null);
                CurrencySymbol = symbol;
                GroupSeparator = group;
                GroupSize = size;
                DecimalSeparator = symbolDecimal;
                FixedDecimals = fixedDecimals;
                DecimalDigits = decimals;
            }
            public string CurrencySymbol { get; set; }
            public string GroupSeparator { get; set; }
            public int GroupSize { get; set; }
            public string DecimalSeparator { get; set; }
            public int? DecimalDigits { get; set; }
            public bool FixedDecimals { get; set; }
            public CultureInfo FormatCulture
            {
                get { return GetCultureInfo(); }
            }
            /// <summary>
            /// Trims spaces from the symbol so that parsing matches the symbol without its padding.
            /// </summary>
            public CultureInfo ParseCulture { get { CultureInfo c = GetCultureInfo(); c.NumberFormat.CurrencySymbol = c.NumberFormat.CurrencySymbol.Trim(); return c; } private set { } }
            private CultureInfo GetCultureInfo()
            {
                // CurrentCulture can be read-only. Clone yields a fresh writable copy on each
                // call, so these changes stay out of the thread's culture.
                CultureInfo ci = (CultureInfo)CultureInfo.CurrentCulture.Clone();
                if (!string.IsNullOrWhiteSpace(CurrencySymbol)) ci.NumberFormat.CurrencySymbol = CurrencySymbol;
                if (!string.IsNullOrEmpty(GroupSeparator))
                {
                    ci.NumberFormat.CurrencyGroupSeparator = GroupSeparator;
                    ci.NumberFormat.NumberGroupSeparator = GroupSeparator;
                }
                // A single group size, so every group repeats that length.
                ci.NumberFormat.CurrencyGroupSizes = new int[] { GroupSize };
                ci.NumberFormat.NumberGroupSizes = new int[] { GroupSize };
                if (!string.IsNullOrEmpty(DecimalSeparator))
                {
                    ci.NumberFormat.CurrencyDecimalSeparator = DecimalSeparator;
                    ci.NumberFormat.NumberDecimalSeparator = DecimalSeparator;
                }
                if (DecimalDigits != null)
                {
                    ci.NumberFormat.CurrencyDecimalDigits = DecimalDigits.GetValueOrDefault();
                    ci.NumberFormat.NumberDecimalDigits = DecimalDigits.GetValueOrDefault();
                }
                return ci;
            }
            public string Format(decimal value)
            {
                // Uses c when the mask has a symbol, n when it has a group separator, f when it
                // has only a decimal separator, and g otherwise. The first three take their digit
                // count from the culture set above.
                string format = !string.IsNullOrEmpty(CurrencySymbol) ? "c" : (!string.IsNullOrEmpty(GroupSeparator) ? "n" : (!string.IsNullOrEmpty(DecimalSeparator) ? "f": "g"));
                return value.ToString(format, FormatCulture);
            }
        }
        private enum DecimalMaskType
        {
            Empty,
            Proprietary,
            Native,
            CultureCode,
            CurrencySymbol,
            CurrencyCode,
            Invalid
        }
        /// <summary>
        /// An empty or null value returns a valid, empty result without looking at the mask.
        /// </summary>
        public static DecimalValidation ValidateDecimal(string value, string mask = "", bool assumeMasked = false)
        {
            if (string.IsNullOrEmpty(value)) return new DecimalValidation();
            // A null mask becomes empty before TrimLegacyMask calls StartsWith on it.
            mask = mask ?? "";
            decimal parsed = default(decimal);
            mask = TrimLegacyMask(mask);
            DecimalMaskType maskType = GetMaskType(mask);
            switch (maskType)
            {
                case DecimalMaskType.Empty:
                case DecimalMaskType.Invalid:
                    // With no usable mask, any text that NumberStyles.Any parses in the current
                    // culture is accepted.
                    return decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed) ? new DecimalValidation(parsed) : new DecimalValidation(false);
                case DecimalMaskType.Native:
                    // Percent handling applies only to P masks, and only when the value has
                    // exactly one % at its start or end with no digit between it and that edge.
                    bool usesPercentage = Regex.IsMatch(mask, @"^[pP]") && value.Count(s => s == '%') == 1 && Regex.IsMatch(value, @"^[^\d]*%|%[^\d]*$");
                    if (usesPercentage)
                    {
                        value = value.Replace("%", "");
                    }
                    if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed))
                    {
                        // The D and X specifiers apply only to integral types, so the display
                        // string is made from the value cast to long. Unmasked keeps the fraction.
                        if (Regex.IsMatch(mask, @"^[dxDX]")) return new DecimalValidation(parsed, ((long)parsed).ToString(mask));
                        // P formatting multiplies by 100, so input 50% becomes 0.5, and the P
                        // format shows it again as 50 with a percent sign.
                        if(usesPercentage) parsed = decimal.Multiply(parsed, new decimal(.01));
                        return new DecimalValidation(parsed, parsed.ToString(mask));
                    }
                    return new DecimalValidation(false);
                case DecimalMaskType.Proprietary:
                    DecimalFormat dfmt = new DecimalFormat(mask);
                    // assumeMasked chooses which parse runs first, which matters for text both
                    // accept. With mask #.###,00 and an en-US current culture, 1.234 gives 1234
                    // when assumeMasked is true and 1.234 otherwise.
                    return assumeMasked
                        ? (decimal.TryParse(value, NumberStyles.Any, dfmt.ParseCulture, out parsed) || decimal.TryParse(value, modelStyle, CultureInfo.CurrentCulture, out parsed)) ? new DecimalValidation(parsed, dfmt.Format(parsed)) : new DecimalValidation(false)
                        : (decimal.TryParse(value, modelStyle, CultureInfo.CurrentCulture, out parsed) || decimal.TryParse(value, NumberStyles.Any, dfmt.ParseCulture, out parsed)) ? new DecimalValidation(parsed, dfmt.Format(parsed)) : new DecimalValidation(false);
                case DecimalMaskType.CultureCode:
                    // GetMaskType has already confirmed that a culture with this exact,
                    // case-sensitive name exists.
                    CultureInfo ciByCode = Cultures.Value.FirstOrDefault(c => string.Equals(c.Name, mask));
                    return assumeMasked
                        ? (decimal.TryParse(value, NumberStyles.Any, ciByCode, out parsed) || decimal.TryParse(value, modelStyle, CultureInfo.CurrentCulture, out parsed)) ? new DecimalValidation(parsed, parsed.ToString(ciByCode)) : new DecimalValidation(false)
                        : (decimal.TryParse(value, modelStyle, CultureInfo.CurrentCulture, out parsed) || decimal.TryParse(value, NumberStyles.Any, ciByCode, out parsed)) ? new DecimalValidation(parsed, parsed.ToString(ciByCode)) : new DecimalValidation(false);
                case DecimalMaskType.CurrencySymbol:
                case DecimalMaskType.CurrencyCode:
                    // Currency masks parse against cultures that differ only in currency symbol.
                    // The first one added is also the output culture.
                    List<CultureInfo> currencyCultures = new List<CultureInfo>();
                    CultureInfo outputCulture = null;
                    if (maskType == DecimalMaskType.CurrencySymbol)
                    {
                        outputCulture = CreateCustomCurrencyCulture(mask);
                        currencyCultures.Add(outputCulture);
                    }
                    else
                    {
                        string uppercase = mask.ToUpper();
                        // Output shows the uppercase code followed by a space. Parsing also
                        // accepts the lowercase code, the uppercase code without the space, and
                        // the region's own symbol.
                        outputCulture = CreateCustomCurrencyCulture(uppercase + " ");
                        currencyCultures.Add(outputCulture);
                        currencyCultures.Add(CreateCustomCurrencyCulture(uppercase.ToLower()));
                        currencyCultures.Add(CreateCustomCurrencyCulture(uppercase));
                        // The key is present because GetMaskType matched mask.ToUpper() in
                        // CurrencyCodes.
                        string symbol = CurrencyCodes.Value[uppercase];
                        currencyCultures.Add(CreateCustomCurrencyCulture(symbol));

                    }
                    // Any stops at the first culture that parses, which leaves that culture's
                    // value in parsed.
                    return assumeMasked
                        ? (currencyCultures.Any(culture => decimal.TryParse(value, NumberStyles.Any, culture, out parsed)) || decimal.TryParse(value, modelStyle, CultureInfo.CurrentCulture, out parsed)) ? new DecimalValidation(parsed, parsed.ToString("c", outputCulture)) : new DecimalValidation(false)
                        : (decimal.TryParse(value, modelStyle, CultureInfo.CurrentCulture, out parsed) || currencyCultures.Any(culture => decimal.TryParse(value, NumberStyles.Any, culture, out parsed))) ? new DecimalValidation(parsed, parsed.ToString("c", outputCulture)) : new DecimalValidation(false);
            }
            // Every enum member returns above, so only an undefined DecimalMaskType value reaches
            // this line.
            throw new FormatException();
        }
        /// <summary>
        /// Keeps only the validity flag, with assumeMasked left false.
        /// </summary>
        public static bool IsValidDecimal(string value, string mask = "")
        {
            return TryParseDecimal(value, mask, out DecimalValidation _);
        }
        public static bool TryParseDecimal(string value, out DecimalValidation result, bool assumeMasked = false)
        {
            return TryParseDecimal(value, "", out result, assumeMasked);
        }
        public static bool TryParseDecimal(string value, string mask, out DecimalValidation result, bool assumeMasked = false)
        {
            result = ValidateDecimal(value, mask, assumeMasked);
            return result.Valid;
        }
        private static Dictionary<string, string> GetCurrencyCodeDictionary()
        {
            Dictionary<string, string> codes = new Dictionary<string, string>();
            foreach (CultureInfo c in Cultures.Value)
            {
                RegionInfo r = new RegionInfo(c.Name);
                // When several regions share a code, the first culture enumerated supplies its
                // symbol.
                if (!codes.ContainsKey(r.ISOCurrencySymbol)) codes.Add(r.ISOCurrencySymbol, r.CurrencySymbol);
            }
            return codes;
        }
        /// <summary>
        /// Order settles overlaps. A standard format letter is checked first, then a custom # mask,
        /// a single currency symbol, an ISO code matched after upper-casing, and last an exact
        /// culture name. For example, c2 is Native.
        /// </summary>
        private static DecimalMaskType GetMaskType(string mask)
        {
            if (string.IsNullOrEmpty(mask)) return DecimalMaskType.Empty;
            if (nativeFormatRegex.IsMatch(mask)) return DecimalMaskType.Native;
            if (proprietaryFormatRegex.IsMatch(mask)) return DecimalMaskType.Proprietary;
            if (currencySymbolRegex.IsMatch(mask)) return DecimalMaskType.CurrencySymbol;
            if (CurrencyCodes.Value.ContainsKey(mask.ToUpper())) return DecimalMaskType.CurrencyCode;
            if (Cultures.Value.Any(c => string.Equals(c.Name, mask))) return DecimalMaskType.CultureCode;
            return DecimalMaskType.Invalid;
        }
        /// <summary>
        /// Uses the same brace stripping and classification as ValidateDecimal.
        /// </summary>
        public static bool IsValidDecimalMask(string mask)
        {
            return (GetMaskType(TrimLegacyMask(mask)) != DecimalMaskType.Invalid);
        }
        /// <summary>
        /// Strips one pair of surrounding braces, so {n2} and n2 mean the same mask.
        /// </summary>
        private static string TrimLegacyMask(string mask)
        {
            return (mask.StartsWith("{") && mask.EndsWith("}")) ? mask.Substring(1, mask.Length - 2) : mask;
        }
        /// <summary>
        /// Copy of the current culture with only the currency symbol replaced.
        /// </summary>
        private static CultureInfo CreateCustomCurrencyCulture(string currencySymbol)
        {
            CultureInfo c = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            c.NumberFormat.CurrencySymbol = currencySymbol;
            return c;
        }

    }
}
