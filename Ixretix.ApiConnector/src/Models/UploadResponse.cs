namespace Ixretix.ApiConnector.Models
{
    /// <summary>
    /// The reply to an upload start: the job the chunks belong to and the largest chunk the server takes.
    /// </summary>
    public class UploadResponse
    {
        public string JobID { get; set; }

        public int ChunkLimit { get; set; }
    }

    /// <summary>
    /// One piece of a chunked upload, its bytes in base64.
    /// </summary>
    public class Chunk
    {
        public string JobID { get; set; }

        public int Index { get; set; }

        public string RawData { get; set; }
    }

    /// <summary>
    /// A file the server stored from a multipart upload.
    /// </summary>
    public class FileResponse
    {
        public string name { get; set; }
    }
}
