/*
 * FlowLayoutPanel that stops focus changes from scrolling by reporting the current display
 * location as the scroll target.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DocumentWorkflowUpgradeUtility
{
    class DWFlowLayout : FlowLayoutPanel
    {
        protected override Point ScrollToControl(Control activeControl)
        {
            return this.DisplayRectangle.Location;
        }
    }
}
