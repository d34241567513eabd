namespace Ixretix.OCR.Zonal
{
    /// <summary>
    /// Handle of one loaded OCR engine that the workflow engine lends to a node run (see
    /// ProcessContainer.OCRLoader). Ixretix.OCR's readers take it; they add what they need to it.
    /// </summary>
    public class AbbyyLoader
    {
    }
}
