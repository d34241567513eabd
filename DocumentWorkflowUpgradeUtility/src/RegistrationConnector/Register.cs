using System;
using Ixretix.Objects;

namespace Ixretix.RegistrationConnector
{
    /// <summary>
    /// Client of the product's registration server, which answers for the installation found at the
    /// paths below. That server cannot be had here, so every request is refused.
    /// </summary>
    public class Register
    {
        /// <summary>
        /// Web registration path of the installation.
        /// </summary>
        public string webRegPath { get; set; }

        /// <summary>
        /// Path of the document API.
        /// </summary>
        public string APIPath { get; set; }

        /// <summary>
        /// Path of the REST service.
        /// </summary>
        public string restPath { get; set; }

        /// <summary>
        /// Path of the web services.
        /// </summary>
        public string getPath { get; set; }

        /// <summary>
        /// Asks the registration server for the registration of the product. The server refuses,
        /// so this throws and no registration (not even an unregistered one) is returned.
        /// </summary>
        public Registration GetRegistration(string product)
        {
            throw new InvalidOperationException("The registration server refused the request: no registration is available.");
        }
    }
}
