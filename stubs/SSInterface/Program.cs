// Stand-in for the main application's SSInterface.exe, written for this project: only its presence and its file
// version (the lowest version DocumentWorkflowUpgradeUtility accepts) are read.
using System.Reflection;

[assembly: AssemblyFileVersion("4.5.2.0")]

namespace SSInterface
{
    /// <summary>
    /// Has no work of its own.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
        }
    }
}
