using System.Net;
using RestSharp;
using Ixretix.Objects;

namespace Ixretix.ApiConnector
{
    /// <summary>
    /// The error mapping of the licence, search and user calls (and of Ixretix.CaptureConnector's capture calls).
    /// </summary>
    public static class ResponseErrors
    {
        /// <summary>
        /// Returns on 200; otherwise throws NotFoundException for 404, LicenseExpiredException for 499 or a
        /// "LicenseExpired" body, and ApiException for anything else.
        /// </summary>
        public static void ThrowOnError(IRestResponse response, string message)
        {
            if (response.StatusCode == HttpStatusCode.OK)
                return;
            string detail = !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new NotFoundException(message + detail);
            if (response.StatusCode == (HttpStatusCode)499 || (response.Content ?? "").Contains("LicenseExpired"))
                throw new LicenseExpiredException(response.Content);
            throw new ApiException(message + detail);
        }
    }
}
