namespace Ixretix.Objects
{
    /// <summary>
    /// A login licence handed out by the API; its token goes with every call.
    /// </summary>
    public class License
    {
        public string Token { get; set; }
    }
}
