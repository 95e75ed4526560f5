/*
 * Forwards the mouse wheel from the slider to the video host, as the class summary describes.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MediaTagger.Controls
{
    /// <summary>
    /// A trackbar that does not consume the mouse wheel unless <see cref="AllowMouseWheel"/> is set:
    /// the <c>WM_MOUSEWHEEL</c> message is passed on to the control hosting the video of the
    /// <see cref="VlcControlPanel"/>.
    /// </summary>
    public class CustomTrackBar : TrackBar
    {
        public const int WM_MOUSEWHEEL = 0x020A;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool AllowMouseWheel { get; set; }

        protected override void WndProc(ref Message m)
        {
            // Forwarding happens only when the slider sits directly in a VlcControlPanel whose
            // VlcControl has a parent with a parent. Otherwise the wheel gets the normal TrackBar
            // handling.
            if (m.Msg == WM_MOUSEWHEEL && !AllowMouseWheel)
            {
                Control? form = Parent is VlcControlPanel p ? p.VlcControl?.Parent?.Parent : null;
                if (form != null)
                {
                    // SendMessage is synchronous, so the target handles the wheel with its
                    // original parameters before this returns.
                    SendMessage(form.Handle, m.Msg, m.WParam, m.LParam);
                    // The message counts as handled, and the Form two levels above the slider, if
                    // there is one, is hidden.
                    m.Result = IntPtr.Zero;
                    (Parent?.Parent as Form)?.Hide();
                    return;
                }
            }
            base.WndProc(ref m);
        }
    }
}
