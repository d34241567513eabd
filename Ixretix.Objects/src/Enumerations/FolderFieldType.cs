namespace Ixretix.Objects.Enumerations
{
    /// <summary>
    /// The data type of an index field: 1 string, 2 integer, 3 datetime, 4 double.
    /// </summary>
    public enum FolderFieldType
    {
        Text = 1,
        Numeric = 2,
        DateTime = 3,
        Floating = 4
    }
}
