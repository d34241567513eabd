/*
 * Calls the admin registration and version routes on a shared RestClient. GetAllProducts fetches
 * the product list and records parse problems in ErrorDetail instead of throwing. GCEReRegister
 * builds on it: it hashes the numeric UID into a serial, finds the matching registered GCE product
 * and posts a re-registration. RegisterProduct posts a registration directly. Both register
 * methods clear ErrorDetail first and report their outcome as an integer code, while GetGCVersion
 * throws on failure.
 */
using System;
using System.Collections.Generic;
using System.Net;

using RestSharp;
using RestSharp.Authenticators;
using Ixretix.Logging;
using Ixretix.Workflows.Objects;
using Ixretix.Objects;

namespace Ixretix.CaptureConnector
{
    /// <summary>
    /// Calls against the Square 9 Capture tenant node api.
    /// </summary>
    public sealed class Registration
    {
        /// <summary>
        /// Set only through the internal constructor, and every request in this class runs on it.
        /// </summary>
        private RestClient ApiClient;

        internal Registration(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        /// <summary>
        /// The last error detail this connector caught when thowing an exception
        /// </summary>
        public String ErrorDetail { get; set; }

        /// <summary>
        /// Get all the products from the server
        /// </summary>
        /// <returns>The products, or null when they could not be read</returns>
        public List<Ixretix.Capture.Objects.Models.Product> GetAllProducts()
        {
            // Progress lines go to standard output, stamped with local time.
            Console.WriteLine(DateTime.Now.ToString() + "\tListing products");

            RestRequest request = new RestRequest("admin/registration", Method.GET);

            // The status code is not checked here. Any non-blank body goes to the deserializer, so
            // an error body shows up as a parse failure in ErrorDetail.
            IRestResponse response = ApiClient.Execute(request);

            List<Ixretix.Capture.Objects.Models.Product> results = null;
            string content = response.Content;

            if (!String.IsNullOrWhiteSpace(content))
            {
                try
                {
                    results = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Ixretix.Capture.Objects.Models.Product>>(response.Content);
                }
                catch (Exception ex)
                {
                    // The raw content is kept after the exception message so that the failing body
                    // can be read.
                    ErrorDetail = ex.Message + Environment.NewLine + content;
                }
            }
            else
            {
                // Both failure paths return null, which GCEReRegister turns into code -2.
                ErrorDetail = "No content returned";
            }

            return results;
        }
        /// <summary>
        /// Re-register the GCE product on the server
        /// </summary>
        /// <param name="UID"> Registration UID</param>
        /// <returns>0 on success, a negative code on failure</returns>
        public int GCEReRegister(String UID)
        {
            Console.WriteLine(DateTime.Now.ToString() + "\tStarting GCE re-register");

            ErrorDetail = "";
            // The codes set below are: -1 when the UID is not an integer, -2 when the product list
            // is unavailable, -3 when the product is missing or not registered, -4 when the server
            // rejects the POST, and -5 when an exception is thrown.
            int Result = 0;

            string Serial = "";
            int UIDi = -1;
            bool Proceed = false;

            // A UID such as "12a" fails TryParse, so the method returns -1 without sending any
            // request.
            if (Int32.TryParse(UID, out UIDi))
            {
                // The serial derived from the parsed UID is compared with each product's UID field
                // to find the GCE entry.
                Serial = Ixretix.Serials.SerialGenerator.HashUIDFull(UIDi);
                Proceed = true;
            }
            else
            {
                Result = -1;
                ErrorDetail = "Unable to parse UID";
            }

            if (Proceed)
            {
                try
                {
                    List<Ixretix.Capture.Objects.Models.Product> Products = GetAllProducts();

                    if (Products != null)
                    {
                        // An empty list gives -3, and a null list falls through to -2.
                        if (Products.Count > 0)
                        {
                            foreach (Ixretix.Capture.Objects.Models.Product userproduct in Products)
                            {
                                // Only the first product with prefix GCE and a UID equal to the
                                // serial is handled. The break after this block ends the loop
                                // whether or not that product is registered.
                                if (userproduct.ProductPrefix == "GCE" && userproduct.UID == Serial)
                                {
                                    if (userproduct.Registered)
                                    {
                                        Console.WriteLine(DateTime.Now.ToString() + "\tRe-registering " + Serial);

                                        // The request reuses the customer serial and registration
                                        // serial the server already holds, and it is marked as a
                                        // ReRegistration.
                                        Ixretix.Objects.Registration registration = new Ixretix.Objects.Registration();
                                        registration.UID = UIDi;
                                        registration.RegNumber = userproduct.CustomerSerial;
                                        registration.Serial = userproduct.RegSerial;
                                        registration.RegType = Ixretix.Logging.RegType.ReRegistration;
                                        registration.Product = userproduct.ProductPrefix;

                                        RestRequest request = new RestRequest("admin/registration", Method.POST);
                                        // The body is JSON with type names embedded for every
                                        // object, sent raw with text/json as its content type.
                                        request.AddParameter("text/json", Newtonsoft.Json.JsonConvert.SerializeObject(registration, new Newtonsoft.Json.JsonSerializerSettings
                                        {
                                            TypeNameHandling = Newtonsoft.Json.TypeNameHandling.All
                                        }), ParameterType.RequestBody);
                                        Console.WriteLine(DateTime.Now.ToString() + "\tmaking request");

                                        IRestResponse response = ApiClient.Execute(request);
                                        Console.WriteLine(DateTime.Now.ToString() + "\tResponse status: " + response.StatusCode.ToString());

                                        if (response.StatusCode != HttpStatusCode.OK)
                                        {
                                            // If the body is not blank, the message uses it in
                                            // preference to StatusDescription.
                                            Result = -4;

                                            if (String.IsNullOrWhiteSpace(response.Content))
                                            {
                                                ErrorDetail = "Re-registration error description: " + response.StatusDescription;
                                            }
                                            else
                                            {
                                                ErrorDetail = "Re-registration error content: " + response.Content;
                                            }

                                            if (String.IsNullOrWhiteSpace(ErrorDetail))
                                            {
                                                ErrorDetail = "Re-registration error status: " + response.StatusCode.ToString();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Result = -3;
                                        ErrorDetail = "GCE Product not pre registered";
                                    }

                                    break;
                                }
                            }
                        }
                        else
                        {
                            Result = -3;
                            ErrorDetail = "Product not pre registered";
                        }
                    }
                    else
                    {
                        Result = -2;
                        // this.ErrorDetail here holds what GetAllProducts stored. For example, "No
                        // content returned" yields "Unable to get products. No content returned".
                        ErrorDetail = "Unable to get products. " + this.ErrorDetail;
                    }
                }
                catch (Exception ex)
                {
                    ErrorDetail = ex.Message;
                    // Any exception thrown inside the try ends here as -5, and only its message is
                    // kept.
                    Result = -5;
                }
            }

            return Result;
        }

        /// <summary>
        /// Update the registration on the server
        /// </summary>
        /// <param name="UID"> Registration UID</param>
        /// <param name="Serial"> Registration serial</param>
        /// <param name="Prefix"> Registration product</param>
        /// <returns>0 on success, a negative code on failure</returns>
        public int RegisterProduct(String UID, String Serial, String Prefix)
        {
            Console.WriteLine(DateTime.Now.ToString() + "\tRegistering " + Prefix);

            ErrorDetail = "";
            int Result = 0;

            int UIDi = -1;
            bool Proceed = false;

            // Same UID rule as GCEReRegister. Serial and Prefix are sent as given.
            if (Int32.TryParse(UID, out UIDi))
            {
                Proceed = true;
            }
            else
            {
                Result = -1;
                ErrorDetail = "Unable to parse UID";
            }

            if (Proceed)
            {
                try
                {
                    // Unlike a re-registration, only UID, serial and product are set here, so
                    // RegNumber and RegType keep their defaults.
                    Ixretix.Objects.Registration registration = new Ixretix.Objects.Registration();
                    registration.UID = UIDi;
                    registration.Serial = Serial;
                    registration.Product = Prefix;

                    RestRequest request = new RestRequest("admin/registration", Method.POST);
                    request.AddParameter("text/json", Newtonsoft.Json.JsonConvert.SerializeObject(registration, new Newtonsoft.Json.JsonSerializerSettings
                    {
                        TypeNameHandling = Newtonsoft.Json.TypeNameHandling.All
                    }), ParameterType.RequestBody);
                    Console.WriteLine(DateTime.Now.ToString() + "\tmaking request");

                    IRestResponse response = ApiClient.Execute(request);
                    Console.WriteLine(DateTime.Now.ToString() + "\tResponse status: " + response.StatusCode.ToString());

                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        // A non-200 reply gives -2 here, whereas -2 in GCEReRegister means the
                        // product list could not be read.
                        Result = -2;

                        if (String.IsNullOrWhiteSpace(response.Content))
                        {
                            ErrorDetail = "Registration error description: " + response.StatusDescription;
                        }
                        else
                        {
                            ErrorDetail = "Registration error content: " + response.Content;
                        }

                        if (String.IsNullOrWhiteSpace(ErrorDetail))
                        {
                            ErrorDetail = "Registration error status: " + response.StatusCode.ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorDetail = ex.Message;
                    Result = -5;
                }
            }

            return Result;
        }

        /// <summary>
        /// Get the GC version
        /// </summary>
        public Version GetGCVersion()
        {
            RestRequest request = new RestRequest("/version", Method.GET);
            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                // When there is no body, ErrorMessage holds RestSharp's text for a transport
                // failure.
                var errorDetails = !string.IsNullOrEmpty(response.Content)
                    ? response.Content
                    : response.ErrorMessage;

                throw new Exception("Unable to get GlobalCapture version: " + errorDetails);
            }

            var info = Newtonsoft.Json.JsonConvert.DeserializeObject<Ixretix.Capture.Objects.Models.ssInfo>(response.Content);

            // The ssInfo Value must be a dotted version such as "3.1.0" for Version.TryParse to
            // succeed. Anything else throws.
            if (!Version.TryParse(info.Value, out var version))
            {
                throw new Exception("Unable to get GlobalCapture version");
            }

            return version;
        }
    }
}
