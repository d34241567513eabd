namespace Ixretix.Capture.Objects.Models
{
    /// <summary>
    /// A single value the capture server reports, such as its version.
    /// </summary>
    public class ssInfo
    {
        public string Value { get; set; }
    }
}
