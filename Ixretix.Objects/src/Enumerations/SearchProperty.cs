using System;

namespace Ixretix.Objects.Enumerations
{
    /// <summary>
    /// Option bits of a saved search (ssSearches.Options; 1 is the content-search prompt, 8 ImageXChange).
    /// </summary>
    [Flags]
    public enum SearchProperty
    {
        /// <summary>
        /// Text prompts match the value as given instead of anywhere in the field.
        /// </summary>
        Verbatim = 2,
        ExactPhrase = 4,
        StemExpansion = 16
    }
}
