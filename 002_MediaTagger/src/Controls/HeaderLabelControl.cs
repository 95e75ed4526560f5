/*
 * A Label preset as a section heading: bold 15-point text in the default font family, no border,
 * 37 pixels high.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MediaTagger.Controls
{
    public class HeaderLabelControl : Label
    {
        public HeaderLabelControl()
        {
            this.Font = new Font(Control.DefaultFont.FontFamily, 15, FontStyle.Bold);
            this.BorderStyle = BorderStyle.None;
            this.Height = 37;
        }
    }
}
