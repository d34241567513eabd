namespace Ixretix.Objects.Enumerations
{
    /// <summary>
    /// Access levels; anything above AccessDenied grants some access.
    /// </summary>
    public enum SecurityAccess
    {
        AccessDenied = 0
    }
}
