namespace Ixretix.Branding
{
    /// <summary>
    /// The product's branding: the company and product names under which settings and error logs are kept.
    /// </summary>
    public class OEM
    {
        /// <summary>
        /// Gets the company name.
        /// </summary>
        public string Product_Company { get; } = "Ixretix";

        /// <summary>
        /// Gets the product name.
        /// </summary>
        public string Product_Name { get; } = "Ixretix";
    }
}
