using System;

namespace Ixretix.Objects.Enumerations
{
    /// <summary>
    /// Option bits of a document revision (the options column of ssArchive{N}; 4 marks the published one).
    /// </summary>
    [Flags]
    public enum RevisionOptions
    {
        IsLocked = 1
    }
}
