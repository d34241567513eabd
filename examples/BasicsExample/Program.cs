using System;
using System.Collections.Generic;
using Ixretix.IO;
using Ixretix.Objects;
using Ixretix.Validation;

namespace BasicsExample
{
    /// <summary>
    /// Uses the small libraries: a temp file, an XML settings file, a decimal mask and a resource key.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            TEMPFILES temp = new TEMPFILES("Example");
            Console.WriteLine("Temp file: " + temp.TempFileName("pdf", true));

            SETTINGS settings = new SETTINGS();
            string file = settings.CreateApplicationSettingsFile("example", new Dictionary<string, string> { { "ApiUrl", "http://127.0.0.1:5080" } });
            Console.WriteLine("Settings file: " + file + " ApiUrl=" + settings.GetSetting(file, "ApiUrl"));

            string value = args.Length > 0 ? args[0] : "1234.5";
            Decimals.DecimalValidation v = Decimals.ValidateDecimal(value, "USD");
            Console.WriteLine("'" + value + "' against USD: valid=" + v.Valid + " masked=" + v.Masked);

            ResourceIdentityKey key = new ResourceIdentityKey(1, 2, null);
            Console.WriteLine("Key (1,2,*) allows document 1/2/9: " + key.AllowsResource(1, 2, 9));
            temp.DeleteTempFolder("Example");
        }
    }
}
