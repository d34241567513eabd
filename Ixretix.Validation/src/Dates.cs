using System;
using System.Globalization;

namespace Ixretix.Validation
{
    /// <summary>
    /// Turns user-typed or stored dates into an ISO value in UTC and display text according to a
    /// mask that may be empty (the current culture) or a .NET date format such as "MM/dd/yyyy"
    /// or "d", optionally wrapped in legacy braces.
    /// </summary>
    public static class Dates
    {

        /// <summary>
        /// Stored form, e.g. "2019-08-28T00:00:00.000Z"; always written in UTC.
        /// </summary>
        private const string isoFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";
        /// <summary>
        /// Stored forms read back: with or without fractions and an offset or 'Z', and the
        /// "yyyy/MM/dd" variant the replacement labels write.
        /// </summary>
        private static readonly string[] isoFormats = new string[] { "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy/MM/ddTHH:mm:ss.FFFFFFFK" };
        /// <summary>
        /// A value without an offset is taken as local time; every result is kept in UTC.
        /// </summary>
        private static readonly DateTimeStyles modelStyle = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal;

        public class DateValidation
        {
            /// <summary>
            /// Defaults to a valid empty result, which is what a null or empty input returns.
            /// </summary>
            internal DateValidation()
            {
                Valid = true;
                Iso = "";
                Masked = "";
            }
            internal DateValidation(bool valid) : this() { Valid = valid; }
            internal DateValidation(DateTime utc, string mask) : this()
            {
                Iso = utc.ToString(isoFormat, CultureInfo.InvariantCulture);
                // Shown in local time, so a UTC "{TODAY}" token prints the local date.
                Masked = utc.ToLocalTime().ToString(mask, CultureInfo.CurrentCulture);
            }

            /// <summary>
            /// Whether the value was read as a date.
            /// </summary>
            public bool Valid { get; set; }
            /// <summary>
            /// The UTC value in "yyyy-MM-ddTHH:mm:ss.fffZ" form, as stored.
            /// </summary>
            public string Iso { get; set; }
            /// <summary>
            /// The local value formatted with the mask, or the culture's general form for an empty mask.
            /// </summary>
            public string Masked { get; set; }
            /// <summary>
            /// The value as a UTC DateTime, read back from Iso.
            /// </summary>
            public DateTime GetDateTime()
            {
                if (!Valid) throw new InvalidOperationException("Cannot generate a DateTime from an invalid DateValidation object");
                return DateTime.ParseExact(Iso, isoFormats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }
        }

        /// <summary>
        /// Reads a date typed with the mask or in stored ISO form. With allowDefault, a value that
        /// does not match the mask is also read in the current culture, so parts it leaves out
        /// take their defaults (a missing time becomes 12 AM); an empty mask always reads so.
        /// </summary>
        public static DateValidation Validate(string value, string mask = "", bool allowDefault = false)
        {
            // Empty input counts as valid, so a blank optional field passes.
            if (string.IsNullOrEmpty(value)) return new DateValidation();
            mask = TrimLegacyMask(mask ?? "");
            DateTime parsed;
            // The mask is tried before the stored forms, so "yyyy-dd-MM" reads "2020-05-06" as
            // 5 June.
            if ((mask != "" && DateTime.TryParseExact(value, mask, CultureInfo.CurrentCulture, modelStyle, out parsed))
                || DateTime.TryParseExact(value, isoFormats, CultureInfo.InvariantCulture, modelStyle, out parsed)
                || ((allowDefault || mask == "") && DateTime.TryParse(value, CultureInfo.CurrentCulture, modelStyle, out parsed)))
            {
                return new DateValidation(parsed, mask);
            }
            return new DateValidation(false);
        }

        /// <summary>
        /// Validates the value as <see cref="Validate"/> does and reports whether it is a date.
        /// </summary>
        public static bool TryParseDate(string value, string mask, out DateValidation result, bool allowDefault = false)
        {
            result = Validate(value, mask, allowDefault);
            return result.Valid;
        }

        private static string TrimLegacyMask(string mask)
        {
            // Only a mask both starting and ending with a brace is unwrapped, as for decimals.
            return (mask.StartsWith("{") && mask.EndsWith("}")) ? mask.Substring(1, mask.Length - 2) : mask;
        }

    }
}
