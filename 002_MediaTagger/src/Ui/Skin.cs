/*
 * Keeps one foreground and background colour pair, white on black until Select is called, and
 * Apply pushes it onto a control and every control nested in it; controls added later need their
 * own Apply call.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MediaTagger.Ui;

/// <summary>
/// The user's choice of normal or white-on-black colouring.
/// </summary>
internal static class Skin {
    private static Color _foreColor = Color.White;
    private static Color _backColor = Color.Black;

    /// <summary>
    /// Dark gives white on black, otherwise black on white. Controls already coloured keep their
    /// colours until Apply runs on them again.
    /// </summary>
    public static void Select(bool dark) {
        _foreColor = dark ? Color.White : Color.Black;
        _backColor = dark ? Color.Black : Color.White;
    }

    /// <summary>
    /// Sets the colours of a control and of all its children.
    /// </summary>
    public static void Apply(Control control) {
        control.BackColor = _backColor;
        control.ForeColor = _foreColor;

        // The tab strip draws itself with a display style provider, so the form's own colours never reach it.
        if (control is CustomTabControl tabs) {
            // light is true for white text, which is the dark choice, and then tab pages are drawn
            // black and grey.
            var light = _foreColor == Color.White;

            tabs.DisplayStyleProvider.TextColor = _foreColor;
            tabs.DisplayStyleProvider.TextColorSelected = _foreColor;
            tabs.DisplayStyleProvider.FocusColor = _foreColor;
            tabs.DisplayStyleProvider.PageDarkColor = light ? Color.Black : Color.White;
            tabs.DisplayStyleProvider.PageLightColor = light ? Color.Gray : Color.Beige;
            tabs.DisplayStyleProvider.PageDarkColorHotTrack = light ? Color.Black : Color.FromArgb(167, 217, 245);
            tabs.DisplayStyleProvider.PageLightColorHotTrack = light ? Color.Black : Color.FromArgb(234, 246, 253);
            tabs.DisplayStyleProvider.SelectedPageDarkColor = light ? Color.Black : SystemColors.ControlLight;
            tabs.DisplayStyleProvider.SelectedPageLightColor = light ? Color.White : SystemColors.Window;
        }

        foreach (Control child in control.Controls) {
            Apply(child);
        }
    }
}
