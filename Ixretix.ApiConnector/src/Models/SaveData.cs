using Ixretix.Objects;

namespace Ixretix.ApiConnector.Models
{
    /// <summary>
    /// The body of a document save: the new index data and, when the file is replaced, the uploaded file name.
    /// </summary>
    public class SaveData
    {
        public Fields IndexData { get; set; }

        public string FileName { get; set; }
    }
}
