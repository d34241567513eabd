using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// The OCR words of a page.
    /// </summary>
    public class Data
    {
        public List<Word> Words { get; set; }
    }

    /// <summary>
    /// A word read on a page and its box in pixels.
    /// </summary>
    public class Word
    {
        public string Text { get; set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }
    }

    /// <summary>
    /// The settings of an OCR request.
    /// </summary>
    public class OcrSettings
    {
    }

    /// <summary>
    /// A capture workflow.
    /// </summary>
    public class CaptureWorkflow
    {
    }

    /// <summary>
    /// The login of a GlobalForms instance.
    /// </summary>
    public class GlobalFormsCredentials
    {
    }

    /// <summary>
    /// The access list of a GlobalForms submission.
    /// </summary>
    public class GlobalFormsSubmissionAccess
    {
    }

    /// <summary>
    /// A GlobalForms user.
    /// </summary>
    public class GlobalFormsUser
    {
    }

    /// <summary>
    /// A GlobalForms instance.
    /// </summary>
    public class GlobalFormsInstance
    {
    }

    /// <summary>
    /// A GlobalForms form.
    /// </summary>
    public class fForm
    {
    }
}
