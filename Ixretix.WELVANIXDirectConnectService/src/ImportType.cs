using System;
using System.Xml.Serialization;

namespace Ixretix.WELVANIXDirectConnectService
{
    /// <summary>
    /// Type of import method used
    /// </summary> 
    public enum ImportType
    {
        /// <summary>
        /// Values start at 1, so a default (zero) ImportType matches no member.
        /// </summary>
        File = 1,
        DataAndDocs = 2
    }
}
