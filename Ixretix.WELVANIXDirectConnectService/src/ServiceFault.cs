using System.Runtime.Serialization;


namespace Ixretix.WELVANIXDirectConnectService
{
    /// <summary>
    /// Service Fault object used for validation
    /// </summary>
    [DataContract]
    public class ServiceFault
    {
        /// <summary>
        /// No Name is set, so property names are the serialized member names and renaming one
        /// changes the contract.
        /// </summary>
        [DataMember]
        public string Status { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public string Description { get; set; }
    }
}
