/*
 * Stand-in for the TaskDialog types of newer Windows Forms, which net48 lacks: only the members
 * UpdateCoordinator calls. The page is shown as a plain modal Form with one button per
 * TaskDialogButton, and ShowDialog returns the button that closed it (null when cancelled).
 */
using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms;

public enum TaskDialogIcon { None, Information, Warning, Error }

public enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

public sealed class TaskDialogButton
{
    public TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true)
    {
        Text = text;
        Enabled = enabled;
        AllowCloseDialog = allowCloseDialog;
    }

    public string Text { get; }
    public bool Enabled { get; }
    public bool AllowCloseDialog { get; }
}

public sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    /// <summary>
    /// The stub never shows the icon, unlike the real dialog.
    /// </summary>
    public TaskDialogIcon Icon { get; set; }
    /// <summary>
    /// Here this only shows the close box and Escape does nothing, unlike the real dialog, where
    /// Escape also cancels.
    /// </summary>
    public bool AllowCancel { get; set; }
    public List<TaskDialogButton> Buttons { get; } = new();
    public TaskDialogButton? DefaultButton { get; set; }
}

public static class TaskDialog
{
    /// <summary>
    /// Closing without a button gives null in this stub, whereas the real ShowDialog returns
    /// TaskDialogButton.Cancel.
    /// </summary>
    public static TaskDialogButton? ShowDialog(IWin32Window owner, TaskDialogPage page, TaskDialogStartupLocation location)
    {
        using var form = new Form
        {
            Text = page.Caption ?? "",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = location == TaskDialogStartupLocation.CenterOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
            ControlBox = page.AllowCancel,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(440, 220),
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
        var text = new Label { Text = page.Text ?? "", Dock = DockStyle.Fill, Padding = new Padding(10) };
        var heading = new Label { Text = page.Heading ?? "", Dock = DockStyle.Top, Height = 30, Padding = new Padding(10, 10, 10, 0), Font = new Font(form.Font, FontStyle.Bold) };
        TaskDialogButton? clicked = null;
        for (var index = page.Buttons.Count - 1; index >= 0; index--)
        {
            var pageButton = page.Buttons[index];
            var button = new Button { Text = pageButton.Text, Enabled = pageButton.Enabled, AutoSize = true };
            button.Click += (_, _) =>
            {
                clicked = pageButton;
                if (pageButton.AllowCloseDialog)
                    form.Close();
            };
            buttons.Controls.Add(button);
            if (pageButton == page.DefaultButton)
                form.AcceptButton = button;
        }
        form.Controls.Add(text);
        form.Controls.Add(heading);
        form.Controls.Add(buttons);
        form.ShowDialog(owner);
        return clicked;
    }
}
