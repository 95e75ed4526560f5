/*
 * Switches a form between its own bounds and a borderless window covering the whole screen it is
 * on, saving size, state and location on entering so that leaving can put them back.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MediaTagger.Ui;

/// <summary>
/// Toggles the main form between its normal state and a borderless, maximized window
/// that fills the screen the form is currently on. The original state is restored when
/// full screen is turned off.
/// </summary>
internal class FullScreenController {
    private readonly Form _form;

    /// <summary>
    /// Written only when full screen is entered and read back when it is left.
    /// </summary>
    private Size _originalSize;
    private FormWindowState _originalState;
    private Point _originalLocation;

    public bool IsEnabled { get; private set; }

    public FullScreenController(Form form) {
        _form = form;
    }

    /// <summary>
    /// Switches full screen. When no value is passed the current state is toggled.
    /// </summary>
    public void Switch(bool? enable = null) {
        var value = enable ?? !IsEnabled;

        _form.SuspendLayout();

        try {
            if (value) {
                _originalSize = _form.Size;
                _originalState = _form.WindowState;
                _originalLocation = _form.Location;

                // WindowState has to go back to Normal before the border can be removed
                _form.WindowState = FormWindowState.Normal;
                _form.FormBorderStyle = FormBorderStyle.None;

                // Screen.GetBounds with a control returns the full bounds of the screen showing
                // it, taskbar area included, so the borderless window covers all of it.
                var bounds = Screen.GetBounds(_form);
                _form.Location = bounds.Location;
                _form.Size = bounds.Size;
            } else {
                _form.FormBorderStyle = FormBorderStyle.Sizable;
                _form.Size = _originalSize;
                _form.Location = _originalLocation;
                // The state is set after size and location, so a form that was maximized gets its
                // saved normal bounds back before it maximizes again.
                _form.WindowState = _originalState;
            }
        } finally {
            _form.ResumeLayout();
        }

        IsEnabled = value;
    }
}
