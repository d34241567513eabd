namespace Ixretix.Objects
{
    /// <summary>
    /// A document stored in an archive.
    /// </summary>
    public class Document
    {
    }
}
