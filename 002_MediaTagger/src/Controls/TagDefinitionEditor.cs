/*
 * Windows Forms control that edits tag definitions one scope at a time. The combo lists "All
 * folders" plus the current folder and each of its ancestors, and choosing one copies that scope's
 * definitions into a BindingList bound to the grid. Every add, delete, move or committed cell edit
 * then calls Commit. Commit writes the list back into Settings.Tags for the global scope, or
 * replaces the PathTags entries whose ForDirectory is exactly that folder, refreshes the scope
 * counts and buttons, and raises DefinitionsChanged. Nothing loads until Initialize supplies the
 * settings. The shared _loading flag stops loads and commits while the combo or grid is being
 * refilled.
 */
using MediaTagger.Dom;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MediaTagger.Controls;

/// <summary>
/// Settings dialog page for the tag system: define what tags exist, which category (parent tag) they
/// are shown under, and order them. A definition can be scoped to a folder – it then applies to that
/// folder and all folders below it – or apply to all folders.
/// Values for undefined tags stay in the taggings.json files.
/// </summary>
public class TagDefinitionEditor : UserControl
{
    /// <summary>
    /// The column names equal the bound TagDef property names, so each one serves as column Name
    /// and DataPropertyName, and also as header for name and type.
    /// </summary>
    private const string NameColumn = nameof(TagDef.Name);
    private const string TypeColumn = nameof(TagDef.Type);
    private const string CategoryColumn = nameof(TagDef.Parent);

    private readonly ComboBox _scopeCombo = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Dock = DockStyle.Top,
    };
    private readonly DataGridView _grid = new();
    private readonly Button _buttonAdd = new() { Text = "Add", AutoSize = true };
    private readonly Button _buttonDelete = new() { Text = "Delete", AutoSize = true };
    private readonly Button _buttonUp = new() { Text = "Up", AutoSize = true };
    private readonly Button _buttonDown = new() { Text = "Down", AutoSize = true };
    private readonly Label _hint = new()
    {
        Dock = DockStyle.Bottom,
        AutoSize = false,
        Height = 92,
        Text = "A definition for a folder applies to that folder and all folders below it. Names must be unique. The category groups tags in the filter and in the menus.\nRenaming or deleting a tag keeps the values already stored in the folders' taggings.json.",
    };

    /// <summary>
    /// Null until Initialize; most methods return early while it is null.
    /// </summary>
    private Dom.Settings? _settings;
    /// <summary>
    /// Kept even while there are no settings, so Initialize can build the scope list from it later.
    /// </summary>
    private DirectoryInfo? _currentDirectory;
    /// <summary>
    /// While set, LoadSelectedScope, Commit and CellValidating do nothing, so selection changes and
    /// rebinding done by code neither reload nor write back.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The rows of the selected scope. Adding, removing or moving rows changes only this list until
    /// Commit writes it into the settings.
    /// </summary>
    private BindingList<TagDef> _items = new();

    /// <summary>
    /// Raised whenever the definitions changed and were committed to the settings – the owner saves
    /// the settings and applies them to the folder views.
    /// </summary>
    public event EventHandler? DefinitionsChanged;

    public TagDefinitionEditor()
    {
        var scopeLabel = new Label { Text = "Defined for:", Dock = DockStyle.Top, AutoSize = false, Height = 18 };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
        };
        buttons.Controls.AddRange(new Control[] { _buttonAdd, _buttonDelete, _buttonUp, _buttonDown });

        ConfigureGrid();

        // Docking is laid out starting from the last-added control, so the label ends up on top
        // with the combo below it, the buttons take the bottom edge with the hint above them, and
        // the Fill grid gets what remains.
        Controls.Add(_grid);
        Controls.Add(_hint);
        Controls.Add(buttons);
        Controls.Add(_scopeCombo);
        Controls.Add(scopeLabel);
        Dock = DockStyle.Fill;

        _scopeCombo.DropDownWidth = 520;
        // Reloads the grid for the chosen scope; selection changes made while _loading is set are
        // ignored there.
        _scopeCombo.SelectedIndexChanged += (_, _) => LoadSelectedScope();
        _buttonAdd.Click += (_, _) => AddTag();
        _buttonDelete.Click += (_, _) => DeleteTag();
        _buttonUp.Click += (_, _) => MoveTag(-1);
        _buttonDown.Click += (_, _) => MoveTag(1);
    }

    /// <summary>
    /// Connects the editor to the settings the definitions are part of.
    /// </summary>
    public void Initialize(Dom.Settings settings)
    {
        _settings = settings;
        // Replays the directory stored before settings existed; with a null directory only "All
        // folders" is offered.
        SetCurrentDirectory(_currentDirectory);
    }

    /// <summary>
    /// Updates which folders can be defined for: all folders, and the current folder with each of
    /// its ancestors. The previously selected folder stays selected, otherwise all folders.
    /// </summary>
    public void SetCurrentDirectory(DirectoryInfo? directory)
    {
        _currentDirectory = directory;
        if (_settings == null)
        {
            return;
        }

        // The items are recreated below, so the old selection is remembered by full path and
        // matched again afterwards.
        var previous = (_scopeCombo.SelectedItem as ScopeItem)?.Directory?.FullName;

        _loading = true;
        try
        {
            _scopeCombo.Items.Clear();
            // Texts start empty and are filled by UpdateScopeTexts once the counts can be
            // computed.
            _scopeCombo.Items.Add(new ScopeItem(null, string.Empty));

            var ancestors = new List<DirectoryInfo>();
            // Walks up through Parent and inserts at the front, so the root comes first: C:\a\b
            // gives C:\, C:\a, C:\a\b.
            for (var d = directory; d != null; d = d.Parent)
            {
                ancestors.Insert(0, d);
            }
            foreach (var d in ancestors)
            {
                _scopeCombo.Items.Add(new ScopeItem(d, string.Empty));
            }

            // A null previous path (global scope or nothing selected) never matches, nor does a
            // folder that is no longer an ancestor; both fall back to item 0, "All folders".
            var preselect = _scopeCombo.Items.Cast<ScopeItem>().FirstOrDefault(x => x.Directory != null && x.Directory.FullName.Equals(previous, StringComparison.OrdinalIgnoreCase))
                            ?? (ScopeItem)_scopeCombo.Items[0];
            // Selected while _loading is set, so the load happens once, explicitly, after the
            // texts are updated.
            _scopeCombo.SelectedItem = preselect;
        }
        finally
        {
            _loading = false;
        }

        UpdateScopeTexts();
        LoadSelectedScope();
    }

    private ScopeItem? SelectedScope => _scopeCombo.SelectedItem as ScopeItem;

    /// <summary>
    /// The tags a scope defines – exactly those whose ForDirectory is that folder – or all global ones.
    /// </summary>
    private IEnumerable<TagDef> TagsOfScope(DirectoryInfo? directory)
    {
        if (directory == null)
        {
            // Returns the live settings list itself; callers count it or copy it with ToList.
            return _settings!.Tags;
        }
        // Only definitions for exactly this folder, not those of its ancestors or subfolders.
        return _settings!.PathTags.Where(x => IsSameDirectory(x.ForDirectory, directory));
    }

    /// <summary>
    /// A null on either side never matches, so global tags with no ForDirectory never appear in a
    /// folder scope.
    /// </summary>
    private static bool IsSameDirectory(DirectoryInfo? a, DirectoryInfo? b) =>
        a != null && b != null && a.FullName.Equals(b.FullName, StringComparison.OrdinalIgnoreCase);

    private void UpdateScopeTexts()
    {
        if (_settings == null)
        {
            return;
        }
        // Replacing items can reset the combo selection, so the index is restored afterwards; -1
        // becomes 0.
        var pos = _scopeCombo.SelectedIndex;
        _loading = true;
        try
        {
            for (var i = 0; i < _scopeCombo.Items.Count; i++)
            {
                var scope = (ScopeItem)_scopeCombo.Items[i];
                var count = TagsOfScope(scope.Directory).Count();
                var name = scope.Directory == null ? "All folders" : scope.Directory.FullName;
                // Produces text such as "C:\Photos  [3]", with the definition count of that scope.
                scope.Text = $"{name}  [{count}]";
                _scopeCombo.Items[i] = scope;//refresh the displayed combo item
            }
            if (_scopeCombo.Items.Count > 0)
            {
                _scopeCombo.SelectedIndex = Math.Max(0, pos);
            }
        }
        finally
        {
            _loading = false;
        }
    }

    private void LoadSelectedScope()
    {
        if (_loading || _settings == null)
        {
            return;
        }
        var scope = SelectedScope;
        _loading = true;
        try
        {
            // ToList copies the scope's sequence, so later row changes reach the settings only
            // through Commit.
            _items = new BindingList<TagDef>(TagsOfScope(scope?.Directory).ToList());
            // Rebinding happens under _loading, so value-change events raised by binding do not
            // commit.
            _grid.DataSource = _items;
        }
        finally
        {
            _loading = false;
        }
        UpdateButtons();
    }

    private void ConfigureGrid()
    {
        _grid.Dock = DockStyle.Fill;
        // Only the three columns defined below are shown.
        _grid.AutoGenerateColumns = false;
        // Rows are added and deleted only through the buttons, so each change goes through naming,
        // confirmation and Commit.
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.MultiSelect = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;

        _grid.BackgroundColor = SystemColors.AppWorkspace;
        _grid.DefaultCellStyle.BackColor = SystemColors.Window;
        _grid.DefaultCellStyle.ForeColor = SystemColors.WindowText;
        _grid.DefaultCellStyle.SelectionBackColor = SystemColors.Highlight;
        _grid.DefaultCellStyle.SelectionForeColor = SystemColors.HighlightText;

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = NameColumn,
            DataPropertyName = NameColumn,
            HeaderText = NameColumn,
            FillWeight = 40,
        });
        var typeColumn = new DataGridViewComboBoxColumn
        {
            Name = TypeColumn,
            DataPropertyName = TypeColumn,
            HeaderText = TypeColumn,
            FillWeight = 28,
            FlatStyle = FlatStyle.Flat,
        };
        // The items are the enum values themselves, so they match the bound TagType property.
        foreach (var type in Enum.GetValues(typeof(TagType)))
        {
            typeColumn.Items.Add(type);
        }
        _grid.Columns.Add(typeColumn);
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = CategoryColumn,
            DataPropertyName = CategoryColumn,
            HeaderText = "Category",
            FillWeight = 32,
        });

        foreach (DataGridViewColumn column in _grid.Columns)
        {
            column.SortMode = DataGridViewColumnSortMode.NotSortable;//the order matters, sorting would destroy it
        }

        _grid.CellValidating += Grid_CellValidating;
        _grid.CellParsing += Grid_CellParsing;
        // Clears the message a failed name validation left on the row.
        _grid.CellEndEdit += (_, e) => _grid.Rows[e.RowIndex].ErrorText = string.Empty;
        _grid.CellValueChanged += (_, e) =>
        {
            // Negative row indexes (header changes) are not item edits.
            if (e.RowIndex >= 0)
            {
                OnItemEdited();
            }
        };
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Commits a combo choice right away instead of when the cell is left, so
            // CellValueChanged fires and the new type is committed at once.
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewComboBoxCell)
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        _grid.EditingControlShowing += Grid_EditingControlShowing;
        _grid.SelectionChanged += (_, _) => UpdateButtons();
        _grid.DataError += (_, e) =>
        {
            //keep the grid calm on invalid values
            AppLog.Warn($"Tag definition grid: {e.Exception?.Message}");
            e.ThrowException = false;
        };
    }

    private void Grid_CellParsing(object? sender, DataGridViewCellParsingEventArgs e)
    {
        var column = _grid.Columns[e.ColumnIndex].Name;
        // Names and categories are trimmed before they reach TagDef; ParsingApplied marks the
        // value as final so the grid skips its own conversion.
        if (column == NameColumn || column == CategoryColumn)
        {
            if (e.Value is string text)
            {
                e.Value = text.Trim();
                e.ParsingApplied = true;
            }
        }
    }

    private void Grid_CellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
    {
        if (_loading || _settings == null || e.RowIndex < 0)
        {
            return;
        }
        // Only the name column is checked; type and category stay free.
        if (_grid.Columns[e.ColumnIndex].Name != NameColumn)
        {
            return;
        }
        // Trimmed the same way as in CellParsing, so " rating " counts as "rating".
        var name = (e.FormattedValue as string ?? string.Empty).Trim();
        string? error = null;
        if (name.Length == 0)
        {
            error = "The name must not be empty.";
        }
        else
        {
            var edited = _items[e.RowIndex];
            // Checked against every tag in AllTags, ignoring case and skipping the edited
            // instance, so a row may keep its own name. With "Rating" defined anywhere, typing
            // "rating" in another row fails.
            if (_settings.AllTags.Any(t => !ReferenceEquals(t, edited) && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                error = $"There is already a tag named '{name}' (tag values are stored by name).";
            }
        }
        if (error != null)
        {
            _grid.Rows[e.RowIndex].ErrorText = error;
            // Cancel keeps the cell in edit mode until the name is valid, with the message shown
            // on the row.
            e.Cancel = true;
        }
    }

    private void Grid_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
    {
        if (e.Control is not TextBox textBox || _settings == null)
        {
            return;
        }
        if (_grid.CurrentCell?.OwningColumn?.Name == CategoryColumn)
        {
            //suggest the categories used by the definitions – still free text
            var suggestions = new AutoCompleteStringCollection();
            // Distinct non-empty categories of all tags, compared ignoring case.
            suggestions.AddRange(_settings.AllTags.Select(t => t.Parent).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
            textBox.AutoCompleteCustomSource = suggestions;
            textBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
            textBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        }
        else
        {
            // The grid may reuse the same TextBox for the name column, so autocomplete is switched
            // off there explicitly.
            textBox.AutoCompleteMode = AutoCompleteMode.None;
        }
    }

    private void UpdateButtons()
    {
        var hasSelection = _grid.CurrentRow != null && _items.Count > 0;
        var index = _grid.CurrentRow?.Index ?? -1;
        _buttonDelete.Enabled = hasSelection;
        _buttonUp.Enabled = hasSelection && index > 0;
        // With 3 rows and the last one current (index 2), Down is disabled; with the first one
        // current, Up is.
        _buttonDown.Enabled = hasSelection && index < _items.Count - 1;
    }

    private void AddTag()
    {
        if (_settings == null)
        {
            return;
        }
        var scope = SelectedScope;
        // The new tag belongs to the selected folder, or is global when ForDirectory is null.
        var tag = new TagDef
        {
            Name = CreateUniqueName("New tag"),
            Type = TagType.Text,
            ForDirectory = scope?.Directory,
        };
        _items.Add(tag);
        // Committed before editing starts, so the new tag is already in the settings and in later
        // uniqueness checks.
        Commit();

        // The new tag is the last row; its name cell opens in edit mode, fully selected, so typing
        // replaces it.
        var row = _grid.Rows[_items.Count - 1];
        _grid.CurrentCell = row.Cells[NameColumn];
        _grid.BeginEdit(true);
        if (_grid.EditingControl is TextBox textBox)
        {
            textBox.SelectAll();
        }
    }

    private string CreateUniqueName(string baseName)
    {
        var name = baseName;
        var index = 2;
        // Counts up until no tag anywhere uses the name: with "New tag" and "New tag 2" taken, the
        // result is "New tag 3".
        while (_settings!.AllTags.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            name = $"{baseName} {index}";
            index++;
        }
        return name;
    }

    private void DeleteTag()
    {
        var index = _grid.CurrentRow?.Index ?? -1;
        if (index < 0 || index >= _items.Count)
        {
            return;
        }
        var tag = _items[index];
        if (MessageBox.Show(this, $"Delete the tag '{tag.Name}'?\n\nValues already stored in taggings.json files are kept but no longer shown.", "Delete tag", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        // Finishes any pending cell edit before its row is removed.
        _grid.EndEdit();
        _items.RemoveAt(index);
        Commit();
    }

    private void MoveTag(int direction)
    {
        var index = _grid.CurrentRow?.Index ?? -1;
        var target = index + direction;
        // Ignores having no current row and moves past either end.
        if (index < 0 || target < 0 || target >= _items.Count)
        {
            return;
        }
        // Finishes a pending edit so it lands on the right item before the rows shift.
        _grid.EndEdit();
        var tag = _items[index];
        _items.RemoveAt(index);
        _items.Insert(target, tag);
        // The current cell follows the moved tag, so repeated Up or Down clicks keep moving the
        // same tag.
        _grid.CurrentCell = _grid.Rows[target].Cells[NameColumn];
        Commit();
    }

    private void OnItemEdited()
    {
        if (_loading)
        {
            return;
        }
        Commit();
    }

    /// <summary>
    /// Writes the grid back into the scope it belongs to and notifies the owner. Each row edit
    /// commits, so the settings always match the screen – the owner still has to save them to disk.
    /// </summary>
    private void Commit()
    {
        if (_loading || _settings == null)
        {
            return;
        }
        // Must be the scope LoadSelectedScope loaded, otherwise the rows would be written into
        // another scope.
        var scope = SelectedScope?.Directory;
        if (scope == null)
        {
            // Global definitions are replaced as a whole, in grid order.
            _settings.Tags.Clear();
            _settings.Tags.AddRange(_items);
        }
        else
        {
            // For a folder, only that folder's entries are removed and the rows appended in grid
            // order; entries of other folders keep their places.
            _settings.PathTags.RemoveAll(x => IsSameDirectory(x.ForDirectory, scope));
            foreach (var tag in _items)
            {
                // Sets each row's ForDirectory to the scope, so TagsOfScope finds the rows again
                // on the next load.
                tag.ForDirectory = scope;
                _settings.PathTags.Add(tag);
            }
        }
        // Refreshes the counts shown in the scope combo.
        UpdateScopeTexts();
        UpdateButtons();
        DefinitionsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An item of the definition scope combo: the folder a definition applies to and everything
    /// below it, or global definitions (folder null) which apply everywhere.
    /// </summary>
    private sealed class ScopeItem
    {
        /// <summary>
        /// Null stands for the "All folders" scope.
        /// </summary>
        public DirectoryInfo? Directory
        {
            get;
        }

        public string Text { get; set; }

        public ScopeItem(DirectoryInfo? directory, string text)
        {
            Directory = directory;
            Text = text;
        }

        /// <summary>
        /// The combo shows this text, which UpdateScopeTexts keeps current.
        /// </summary>
        public override string ToString() => Text;
    }
}
