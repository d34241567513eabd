namespace Ixretix.Barcoding
{
    /// <summary>
    /// A barcode found on a page.
    /// </summary>
    public class BarCode
    {
        public string Text { get; set; }
    }
}
