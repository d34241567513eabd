namespace Ixretix.Capture.Objects.Models
{
    /// <summary>
    /// A product as the capture server's registration list shows it; UID is the hashed registration UID.
    /// </summary>
    public class Product
    {
        public string ProductPrefix { get; set; }
        public string UID { get; set; }
        public bool Registered { get; set; }
        public string CustomerSerial { get; set; }
        public string RegSerial { get; set; }
    }
}
