/*
 * A TextBlock that trims overflowing text with an ellipsis and shows the full text as a tooltip
 * only when trimming has occurred.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    public class TextBlockWithTip : TextBlock
    {
        public TextBlockWithTip()
        {
            // WPF raises ToolTipOpening only when ToolTip is non-null.
            ToolTip = "";

            TextTrimming = TextTrimming.CharacterEllipsis;
        }

        protected override void OnToolTipOpening(ToolTipEventArgs e)
        {
            if (Utils.IsTextTrimmed(this))
            {
                ToolTip = Text;
            }
            else
            {
                // Marking the event handled cancels the tooltip when all the text fits.
                e.Handled = true;
            }
        }

    }
}
