/*
 * Process states; Error and Waiting alias Errored and Validation.
 */
namespace Ixretix.CustomNode
{
    public enum ProcessStatus
    {
        Complete,
        Ready,
        Validation,
        Errored,
        Kicked,
        Error = Errored,
        Waiting = Validation
    }
}
