namespace Ixretix.Objects
{
    /// <summary>
    /// The outcome of a change: OK and a message.
    /// </summary>
    public class Response
    {
        public bool OK { get; set; }
        public string Message { get; set; }
    }
}
