namespace Ixretix.Mail
{
    /// <summary>
    /// The SMTP server mail is sent through; User and Password stay null for a server that
    /// takes mail without logging in.
    /// </summary>
    public class AsposeMailSetup
    {
        public string MailHost { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
