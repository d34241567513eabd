/*
 * Data contract carrying new settings to UpdateServiceSettings over the WCF contract.
 * UpdateFrequency travels as a string, and EncryptedPassword matches the config key of that name.
 */
using System.Runtime.Serialization;

namespace Ixretix.WELVANIXDirectConnectService
{
    [DataContract]
    public class ServiceSettings
    {
        [DataMember]
        public string CaptureApiEndpoint { get; set; }
        [DataMember]
        public string UpdateFrequency { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string EncryptedPassword { get; set; }
    }
}
