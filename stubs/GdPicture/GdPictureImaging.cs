// Stand-in for the GdPicture 12 imaging SDK, written for this project from the callers in Ixretix.Workflows.Objects.Nodes (not the
// vendor's code). The callers only create the imaging object; they do no imaging through it.
namespace GdPicture12
{
    /// <summary>
    /// The SDK's imaging object.
    /// </summary>
    public class GdPictureImaging
    {
    }
}
