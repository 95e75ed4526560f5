/*
 * Stand-in for the outside CustomTabControl and its DisplayStyleProvider: only the members that
 * Skin and FormMain use. It is a TabControl that draws its tab headers and pages itself with the
 * provider's colours, so the chosen skin reaches the tab strip.
 */
using System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;

namespace System.Windows.Forms;

public class TabStyleProvider
{
    public Color TextColor { get; set; } = SystemColors.ControlText;
    public Color TextColorSelected { get; set; } = SystemColors.ControlText;
    public Color FocusColor { get; set; } = SystemColors.Highlight;
    public Color PageDarkColor { get; set; } = SystemColors.Control;
    public Color PageLightColor { get; set; } = SystemColors.ControlLight;
    public Color PageDarkColorHotTrack { get; set; } = SystemColors.Control;
    public Color PageLightColorHotTrack { get; set; } = SystemColors.ControlLight;
    public Color SelectedPageDarkColor { get; set; } = SystemColors.ControlLight;
    public Color SelectedPageLightColor { get; set; } = SystemColors.Window;
}

public class CustomTabControl : TabControl
{
    public CustomTabControl()
    {
        DrawMode = TabDrawMode.OwnerDrawFixed;
    }

    public TabStyle DisplayStyle { get; set; } = TabStyle.Default;

    public TabStyleProvider DisplayStyleProvider { get; } = new();

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var selected = e.Index == SelectedIndex;
        var provider = DisplayStyleProvider;
        // Each header is a vertical gradient from the provider's light colour to its dark one.
        using (var back = new Drawing2D.LinearGradientBrush(e.Bounds,
                   selected ? provider.SelectedPageLightColor : provider.PageLightColor,
                   selected ? provider.SelectedPageDarkColor : provider.PageDarkColor, 90f))
            e.Graphics.FillRectangle(back, e.Bounds);
        TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, e.Bounds,
            selected ? provider.TextColorSelected : provider.TextColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        if (selected && Focused)
            ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds, provider.FocusColor, Color.Transparent);
    }
}
