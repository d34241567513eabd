namespace Ixretix.ApiConnector.Models
{
    /// <summary>
    /// The error body the web API sends with a failed request.
    /// </summary>
    public class APIError
    {
        /// <summary>
        /// The server's description of the failure.
        /// </summary>
        public string Message { get; set; }
    }
}
