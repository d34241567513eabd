using System;

namespace Ixretix.Objects.Enumerations
{
    /// <summary>
    /// The security type bits of a search row in ssSecurity (callers pass the number, e.g. 8).
    /// </summary>
    [Flags]
    public enum ArchiveSecurityType
    {
    }
}
