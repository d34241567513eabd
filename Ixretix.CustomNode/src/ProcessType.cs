/*
 * Two process kinds; Standard and Action alias GlobalCapture and GlobalAction.
 */
namespace Ixretix.CustomNode
{
	public enum ProcessType
	{
		GlobalCapture,
		GlobalAction,
		Standard = GlobalCapture,
		Action = GlobalAction
	}
}
