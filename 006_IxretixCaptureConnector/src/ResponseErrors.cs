using System.Net;
using RestSharp;
using Ixretix.Objects;

namespace Ixretix.CaptureConnector
{
    /// <summary>
    /// The error mapping of the field, portal, template, licence and upload calls.
    /// </summary>
    internal static class ResponseErrors
    {
        /// <summary>
        /// Returns on 200; otherwise throws NotFoundException for 404, LicenseExpiredException for 499, and
        /// ApiException for anything else.
        /// </summary>
        internal static void ThrowOnError(IRestResponse response, string message)
        {
            if (response.StatusCode == HttpStatusCode.OK)
                return;
            string detail = !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new NotFoundException(message + detail);
            if (response.StatusCode == (HttpStatusCode)499)
                throw new LicenseExpiredException(response.Content);
            throw new ApiException(message + detail);
        }
    }
}
