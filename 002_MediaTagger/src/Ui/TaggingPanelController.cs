/*
 * Owns the tag panel: one row per tag definition with an editor that shows the merged value of the
 * selected files (blank where they differ) and writes a changed value to all of them through
 * TaggingService, saving the folder's taggings at once. The same choices are offered as tag
 * entries in the file context menu; after a pick there, the tag's submenu is kept for reopening.
 */
using MediaTagger.Dom;
using MediaTagger.Services;

namespace MediaTagger.Ui;

internal class TaggingPanelController
{
    private const string NoValueText = "<none>";

    private readonly Panel _panel;
    private readonly TaggingService _tagging;
    private readonly Func<IReadOnlyList<FileInfo>> _getSelectedFiles;
    private readonly Func<string?> _getDirectory;
    private bool _filling;

    /// <summary>Raised after tags of files were changed and saved.</summary>
    public event EventHandler? TagsChanged;

    /// <summary>The tag submenu the file context menu reopens after a tag was picked in it.</summary>
    public ToolStripDropDownItem? ContextMenuDropDownToReopen { get; set; }

    public TaggingPanelController(Panel panel, TaggingService tagging, Func<IReadOnlyList<FileInfo>> getSelectedFiles, Func<string?> getDirectory)
    {
        _panel = panel;
        _tagging = tagging;
        _getSelectedFiles = getSelectedFiles;
        _getDirectory = getDirectory;
    }

    /// <summary>Rebuilds the panel for the current selection and tag definitions.</summary>
    public void Refresh()
    {
        var files = _getSelectedFiles();
        _filling = true;
        _panel.SuspendLayout();
        try
        {
            foreach (Control control in _panel.Controls.Cast<Control>().ToArray())
                control.Dispose();
            if (files.Count == 0)
                return;

            var values = _tagging.GetMergedTaggings(files);
            int top = 4;
            foreach (var value in values)
            {
                _panel.Controls.Add(new Label { Text = value.Name, Location = new Point(4, top + 3), Width = 80, AutoEllipsis = true });
                var editor = CreateEditor(value);
                editor.Location = new Point(88, top);
                editor.Width = Math.Max(60, _panel.ClientSize.Width - 92);
                editor.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                _panel.Controls.Add(editor);
                top += editor.Height + 4;
            }
            Skin.Apply(_panel);
        }
        finally
        {
            _panel.ResumeLayout();
            _filling = false;
        }
    }

    private Control CreateEditor(TaggingsValue value)
    {
        switch (value.Type)
        {
            case TagType.Bool:
                var check = new CheckBox { Checked = value.Value == bool.TrueString, Height = 22 };
                check.CheckedChanged += (_, _) => SetTag(value.Name, check.Checked ? bool.TrueString : bool.FalseString);
                return check;
            case TagType.Stars:
                var stars = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                stars.Items.AddRange(Choices(value).ToArray());
                stars.SelectedItem = value.Value ?? "";
                stars.SelectedIndexChanged += (_, _) => SetTag(value.Name, (string)stars.SelectedItem);
                return stars;
            default:
                // Text, Combo and Numeric are typed in, or picked from the values already used.
                var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Text = value.Value ?? "" };
                box.Items.AddRange(_tagging.GetComboItems(value.Name).ToArray());
                box.SelectedIndexChanged += (_, _) => SetTag(value.Name, box.Text);
                box.Leave += (_, _) => CommitTyped(box, value);
                box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) CommitTyped(box, value); };
                return box;
        }
    }

    private void CommitTyped(ComboBox box, TaggingsValue value)
    {
        var text = box.Text.Trim();
        // A number tag takes only numbers; anything else goes back to the stored value.
        if (value.Type == TagType.Numeric && text.Length > 0 && !decimal.TryParse(text, out _))
        {
            box.Text = value.Value ?? "";
            return;
        }
        if (text != (value.Value ?? ""))
        {
            value.Value = text;
            SetTag(value.Name, text);
        }
    }

    /// <summary>The values offered for a tag: blank first, then the stars or the values used so far.</summary>
    private IEnumerable<string> Choices(TaggingsValue value) => value.Type switch
    {
        TagType.Stars => ["", "1", "2", "3", "4", "5"],
        TagType.Bool => [bool.FalseString, bool.TrueString],
        _ => [""],
    };

    private void SetTag(string name, string value)
    {
        var files = _getSelectedFiles();
        var directory = _getDirectory();
        if (_filling || files.Count == 0 || directory == null)
            return;
        _tagging.SetTagForFiles(files, name, value);
        _tagging.SaveTaggings(directory);
        TagsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Adds one submenu per tag to the file context menu, each value checked when all selected files have it.</summary>
    public void AddContextMenuItems(ContextMenuStrip menu)
    {
        var files = _getSelectedFiles();
        if (files.Count == 0)
            return;

        foreach (var value in _tagging.GetMergedTaggings(files))
        {
            var tagItem = new ToolStripMenuItem(value.Name);
            var choices = Choices(value).Concat(value.Type is TagType.Stars or TagType.Bool ? [] : _tagging.GetComboItems(value.Name));
            foreach (var choice in choices)
            {
                var item = new ToolStripMenuItem(choice.Length == 0 ? NoValueText : choice) { Checked = (value.Value ?? "") == choice };
                item.Click += (_, _) =>
                {
                    SetTag(value.Name, choice);
                    foreach (ToolStripMenuItem sibling in tagItem.DropDownItems)
                        sibling.Checked = ReferenceEquals(sibling, item);
                    ContextMenuDropDownToReopen = tagItem;
                    Refresh();
                };
                tagItem.DropDownItems.Add(item);
            }
            menu.Items.Add(tagItem);
        }
        menu.Items.Add(new ToolStripSeparator());
    }
}
