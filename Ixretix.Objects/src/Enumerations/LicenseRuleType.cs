namespace Ixretix.Objects.Enumerations
{
    /// <summary>
    /// The kind of a licence rule.
    /// </summary>
    public enum LicenseRuleType
    {
        None = 0
    }
}
