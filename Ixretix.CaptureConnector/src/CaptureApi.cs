/*
 * Holds the settings for talking to a capture service and builds one Requests object in each
 * constructor. The three constructors differ only in the credentials passed on: basic username and
 * password, none, or a service name, thread token and user id. Each also stores the current
 * process id as AppID.
 */
using RestSharp;
using RestSharp.Authenticators;
using Ixretix.Capture.Objects;
using Ixretix.Objects;
using Ixretix.Serials;
using System.Diagnostics;
using RestSharp.Serializers;

namespace Ixretix.CaptureConnector
{
    public class CaptureApi
    {
        public Requests Requests;
        public string URL;
        public int AppID;

        public string ServiceName;
        public string ThreadToken;

        public bool TokenBypass;

        public CaptureApi(string URL, string Username, string Password, bool tokenBypass = false)
        {
           this.URL = URL;
            Requests = new Requests(URL, new HttpBasicAuthenticator(Username, Password), tokenBypass);
            AppID = Process.GetCurrentProcess().Id;
            TokenBypass = tokenBypass;
        }

        public CaptureApi(string URL, bool tokenBypass = false)
        {
            this.URL = URL;
            Requests = new Requests(URL, tokenBypass);
            AppID = Process.GetCurrentProcess().Id;
            TokenBypass = tokenBypass;
        }

        public CaptureApi(string URL, string ServiceName, string ThreadToken, int UID, bool tokenBypass = false)
        {
            this.URL = URL;
            this.ServiceName = ServiceName;
            this.ThreadToken = ThreadToken;

            // The service name and thread token are joined with no separator, so "svc" and "tok"
            // become "svctok". The numeric UID is passed as its decimal string.
            this.Requests = new Requests(URL, ServiceName + ThreadToken, UID.ToString(), tokenBypass);
            AppID = Process.GetCurrentProcess().Id;
            TokenBypass = tokenBypass;
        }
    }
}
