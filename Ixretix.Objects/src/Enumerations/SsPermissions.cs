namespace Ixretix.Objects.Enumerations
{
    /// <summary>
    /// Fixed permission values returned as plain integers.
    /// </summary>
    public static class SsPermissions
    {
        /// <summary>
        /// Every archive permission bit below the restricted ones (bits 1 to 8192).
        /// </summary>
        public const int AllAccessBelowRestricted = 16383;
    }
}
