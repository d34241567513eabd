namespace Ixretix.Logging
{
    /// <summary>
    /// The kind of a registration; 0 means not registered.
    /// </summary>
    public enum RegType
    {
        ReRegistration = 2
    }
}
