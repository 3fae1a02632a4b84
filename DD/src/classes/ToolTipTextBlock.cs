/*
 * A text block that lets its tooltip open only when trimming is on and the text, measured in the
 * block's own font, is wider than the space it has. With no trimming the tooltip always opens.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace DD.classes
{
    public class ToolTipTextBlock : System.Windows.Controls.TextBlock
    {
        protected override void OnToolTipOpening(ToolTipEventArgs e)
        {
            if (this.TextTrimming != System.Windows.TextTrimming.None)
            {
                // Marking the event handled keeps the tooltip closed.
                e.Handled = !IsTextTrimmed();
            }
        }

        private bool IsTextTrimmed()
        {
            Typeface typeface = new Typeface(this.FontFamily,
                this.FontStyle,
                this.FontWeight,
                this.FontStretch);
            FormattedText formattedText = new FormattedText(
                this.Text,
                System.Globalization.CultureInfo.CurrentCulture,
                this.FlowDirection,
                typeface,
                this.FontSize,
                this.Foreground);
            return formattedText.Width > this.ActualWidth;
        }
    }

}
