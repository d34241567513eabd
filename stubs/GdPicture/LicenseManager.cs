// Stand-in for the GdPicture 12 imaging SDK, written for this project from the callers in Ixretix.Workflows.Objects.Nodes (not the
// vendor's code). The licence registration is kept: the key is recorded and nothing is checked or unlocked.
namespace GdPicture12
{
    /// <summary>
    /// Takes the licence key the product registers with the SDK.
    /// </summary>
    public class LicenseManager
    {
        private string key;

        /// <summary>
        /// Records the key.
        /// </summary>
        public void RegisterKEY(string Key)
        {
            key = Key;
        }
    }
}
