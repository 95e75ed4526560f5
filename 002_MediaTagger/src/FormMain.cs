/*
 * The main window. It loads the settings, builds the controllers and services around its controls
 * and joins them: the folder tree picks the folder, whose pictures and videos fill a hidden
 * ListView in the chosen order and filtered by the filter tree; the virtual grid shows them, a
 * double click opens one in the single view (picture with zoom and rotation, or video through
 * LibVLC), and the context menu, tag panel and tag definition editor act on the selection. The
 * slideshow shows one or more pictures per step in FocusShowPlayers laid out by SlideShowLayout.
 * Settings are saved when they change and on close.
 */
using System.Diagnostics;
using LibVLCSharp.Shared;
using MediaTagger.Controls;
using MediaTagger.Dom;
using MediaTagger.Services;
using MediaTagger.Ui;

namespace MediaTagger;

public partial class FormMain : Form, IFileContextMenuHost
{
    /// <summary>Delay in milliseconds for timers that merge bursts of GUI events into one update.</summary>
    public const int INTERVAL_FOR_GUI_DELAY_TIMERS = 300;

    /// <summary>Seconds a focus area is held, and a picture without areas is shown, in a slideshow.</summary>
    private const double DwellSeconds = 3;
    /// <summary>
    /// Also the time a video slide stays up before the show steps on by itself.
    /// </summary>
    private const double PlainSeconds = 5;

    /// <summary>
    /// Stays null when LibVLC fails to start. Later code checks it, skipping the video player and
    /// the grid's video support. The playback service reads it through a lambda, so it sees the
    /// value at call time.
    /// </summary>
    public static LibVLC? LibVlc { get; private set; }

    private readonly Settings _settings;
    private readonly TaggingService _tagging;
    private readonly DirectoryTreeController _directoryTree;
    private readonly FilterController _filterController;
    private readonly TaggingPanelController _taggingPanel;
    private readonly FileContextMenuController _contextMenu;
    private readonly FullScreenController _fullScreen;
    private readonly ImageZoomController _zoom;
    private readonly ImageRotationController _rotation;
    private readonly PlaybackService _playback;
    private readonly SlideShowService _slideShow = new();
    /// <summary>
    /// One player per picture of the current slide or focus preview. PlayCollage resizes this list
    /// to fit, and ClearShowPlayers disposes all of them.
    /// </summary>
    private readonly List<FocusShowPlayer> _showPlayers = new();
    /// <summary>
    /// Restarted on each check in the filter tree, so a burst of checks rebuilds the filter and
    /// refills the list once, 300 ms after the last check.
    /// </summary>
    private readonly System.Windows.Forms.Timer _filterTimer = new() { Interval = INTERVAL_FOR_GUI_DELAY_TIMERS };
    /// <summary>
    /// Null until a folder is loaded; FileMatchesFilter receives it as is.
    /// </summary>
    private Dictionary<string, List<string>>? _filter;
    private DirectoryInfo? _directory;
    /// <summary>
    /// The file open in the single view. ShowMulti sets it back to null, so in the grid it is null.
    /// </summary>
    private FileInfo? _singleFile;
    /// <summary>
    /// The single file open when the slideshow started, or null if it started from the grid.
    /// StopSlideShow reopens it.
    /// </summary>
    private FileInfo? _singleFileBeforeShow;
    /// <summary>
    /// True while a focus preview, rather than a slideshow, is playing in the show panel.
    /// </summary>
    private bool _previewing;

    public FormMain()
    {
        InitializeComponent();
        // Loaded first because the tagging service and the controllers below are built from these
        // settings.
        _settings = Settings.LoadSettingsFromFile();
        _tagging = new TaggingService(_settings);
        try
        {
            // If startup fails with one of the listed exceptions, the error is logged and the
            // window still opens with LibVlc left null.
            Core.Initialize();
            LibVlc = new LibVLC();
        }
        catch (Exception ex) when (ex is VLCException or DllNotFoundException or InvalidOperationException)
        {
            AppLog.Error("LibVLC could not be started, videos are not played", ex);
        }

        _directoryTree = new DirectoryTreeController(treeViewDirs, comboBoxPath, _settings);
        _filterController = new FilterController(treeViewFilter, _settings, _tagging);
        // Lambdas let the panel read the current selection and folder each time it refreshes, not
        // the values at construction.
        _taggingPanel = new TaggingPanelController(panelTags, _tagging, () => SelectedFiles, () => _directory?.FullName);
        _contextMenu = new FileContextMenuController(contextMenuTag, this, _taggingPanel, trackBarZoom);
        _fullScreen = new FullScreenController(this);
        // Zooming applies only while the single view is shown.
        _zoom = new ImageZoomController(pictureBoxMain, panelSingle, () => !IsMultiView);
        // A failed rotation is shown in a warning box; after a successful one, OnRotated turns the
        // focus areas with the picture.
        _rotation = new ImageRotationController(pictureBoxMain, _zoom,
            (file, ex) => MessageBox.Show(this, $"'{file.Name}' could not be rotated:\n\n{ex.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning),
            OnRotated);
        _playback = new PlaybackService(() => LibVlc, () => videoBoxMain, () => pictureBoxMain, () => vlcControlPanelMain,
            () => vlcControlPanelMain.trackBarVolume.Value, this);

        vlcControlPanelMain.MainForm = this;
        vlcControlPanelMain.PlayNextVideoOnEndReached = true;
        // The video view only gets a media player when LibVLC started.
        if (LibVlc != null)
        {
            videoBoxMain.MediaPlayer = new MediaPlayer(LibVlc);
            vlcControlPanelMain.VlcControl = videoBoxMain;
        }

        // The grid draws the items of the hidden list, so the list's order is the order shown.
        panelMulti.ListView = listViewFiles;
        panelMulti.ZoomTrackBar = trackBarZoom;
        panelMulti.ItemWasDoubleClicked += (_, e) => OpenSingle(e.Item.Index);
        panelMulti.ItemSelectionChanged += (_, _) => _taggingPanel.Refresh();
        panelMulti.DeleteItemsRequest += (_, _) => DeleteSelection();

        tagDefinitionEditor.Initialize(_settings);
        // A change of definitions saves the settings and path tags, then rebuilds the filter tree
        // and refreshes the tag panel so both show the new definitions.
        tagDefinitionEditor.DefinitionsChanged += (_, _) =>
        {
            _settings.SaveSettingsToFile();
            _settings.SavePathTags();
            _filterController.Recreate();
            _taggingPanel.Refresh();
        };
        _taggingPanel.TagsChanged += (_, _) => { if (_filter != null) _filterTimer.Start(); };
        // Stopping before starting restarts the countdown, so only the last of several quick
        // checks leads to a rebuild.
        treeViewFilter.AfterCheck += (_, _) => { _filterTimer.Stop(); _filterTimer.Start(); };
        // The timer stops itself, so each burst of changes gives one rebuild.
        _filterTimer.Tick += (_, _) =>
        {
            _filterTimer.Stop();
            _filter = _filterController.BuildFilter();
            FillFiles();
        };
        // Only nodes that carry a DirectoryInfo load a folder. The node's path is saved as the
        // last folder before loading it.
        treeViewDirs.AfterSelect += (_, e) =>
        {
            if (e.Node?.Tag is not DirectoryInfo di)
                return;
            _settings.LastDirectory = e.Node.FullPath;
            _settings.SaveSettingsToFile();
            LoadDirectory(di);
        };

        comboBoxOrder.Items.AddRange(Enum.GetNames(typeof(OrderFilesBy)));
        // An unknown or missing order name falls back to Name.
        comboBoxOrder.SelectedItem = Enum.TryParse<OrderFilesBy>(_settings.OrderType, out var order) ? order.ToString() : nameof(OrderFilesBy.Name);
        checkBoxAscending.Checked = _settings.SortAscending;
        checkBoxShuffle.Checked = _settings.ShuffleShow;
        // Clamped so a stored count outside 1..MaxImages cannot be assigned as is.
        numericImageCount.Value = Math.Clamp(_settings.SlideShowImageCount, 1, SlideShowLayout.MaxImages);
        checkBoxDark.Checked = _settings.DarkMode;
        // The handlers are attached after the initial values are set, so loading the settings does
        // not save them again or refill the list.
        comboBoxOrder.SelectedIndexChanged += (_, _) => { _settings.OrderType = (string)comboBoxOrder.SelectedItem; SettingChanged(); FillFiles(); };
        checkBoxAscending.CheckedChanged += (_, _) => { _settings.SortAscending = checkBoxAscending.Checked; SettingChanged(); FillFiles(); };
        checkBoxShuffle.CheckedChanged += (_, _) => { _settings.ShuffleShow = checkBoxShuffle.Checked; SettingChanged(); };
        numericImageCount.ValueChanged += (_, _) => { _settings.SlideShowImageCount = (int)numericImageCount.Value; SettingChanged(); };
        checkBoxDark.CheckedChanged += (_, _) => { _settings.DarkMode = checkBoxDark.Checked; SettingChanged(); ApplySkin(); };

        // Runs the step through BeginInvoke and checks IsActive again, because the show may have
        // stopped before the queued call runs.
        _slideShow.Tick += (_, _) => BeginInvoke(() => { if (_slideShow.IsActive) ShowSlide(NextIndex(true)); });
        // A double click on the single picture returns to the grid, unless focus areas are being
        // edited.
        pictureBoxMain.DoubleClick += (_, _) => { if (!pictureBoxMain.FocusEditing) ShowMulti(); };
        ApplySkin();
        _directoryTree.BindSettings();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The grid sizes its columns from its own size, so the docked layout must be done first.
        splitMain.Panel2.PerformLayout();
        // Mono's ListView reports no SelectedItems, which the slideshow steps from, until its
        // handle exists, and a hidden one never gets one by itself.
        _ = listViewFiles.Handle;
        panelMulti.Init(false);
        if (LibVlc != null)
            panelMulti.EnableVideo(false);
        _directoryTree.LoadInitialTree();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Emptying the grid first stops its players, which ending the show would start again;
        // LibVLC's threads of a playing player keep mono running after the window is gone.
        panelMulti.ClearItems();
        StopSlideShow();
        // Pending rotations are committed before the taggings of the current folder are saved.
        _rotation.Commit();
        if (_directory != null)
            _tagging.SaveTaggings(_directory.FullName);
        _settings.SaveSettingsToFile();
        _playback.StopVideo();
        base.OnFormClosing(e);
    }

    private void SettingChanged() => _settings.SaveSettingsToFile();

    private void ApplySkin()
    {
        Skin.Select(_settings.DarkMode);
        Skin.Apply(this);
        // Set after the skin is applied, so the show panel stays black in both skins.
        panelShow.BackColor = Color.Black;
    }

    #region Files

    /// <summary>Makes <paramref name="directory"/> the current folder: its tags, tag definitions, filter and files.</summary>
    internal void LoadDirectory(DirectoryInfo directory)
    {
        // Everything tied to the old folder is settled first: the show, pending rotations, and its
        // taggings. This must happen while _directory still names the old folder.
        StopSlideShow();
        _rotation.Commit();
        if (_directory != null)
            _tagging.SaveTaggings(_directory.FullName);
        _directory = directory;
        // The new folder's tags by path and taggings come before the filter, which the filter tree
        // and FileMatchesFilter use.
        _settings.ApplyTagsByPath(directory);
        _tagging.LoadTaggings(directory.FullName);
        tagDefinitionEditor.SetCurrentDirectory(directory);
        _filterController.Recreate();
        _filter = _filterController.BuildFilter();
        FillFiles();
        ShowMulti();
    }

    /// <summary>Lists the folder's pictures and videos that pass the filter, in the chosen order.</summary>
    internal void FillFiles()
    {
        // Without a folder there is nothing to list, and the list keeps its items.
        if (_directory == null)
            return;
        // Keeps pictures and videos that pass the current filter; other files in the folder are
        // never listed.
        IEnumerable<FileInfo> files = _directory.EnumerateFiles()
            .Where(fi => (FileService.IsImageFile(fi) || FileService.IsVideoFile(fi.Name)) && _tagging.FileMatchesFilter(fi, _filter));
        // LastWrite sorts by modification time. Any other order, or an unparsable one, sorts by
        // name without regard to case. SortAscending picks the direction in both cases.
        files = Enum.TryParse<OrderFilesBy>(_settings.OrderType, out var order) && order == OrderFilesBy.LastWrite
            ? (_settings.SortAscending ? files.OrderBy(fi => fi.LastWriteTime) : files.OrderByDescending(fi => fi.LastWriteTime))
            : (_settings.SortAscending ? files.OrderBy(fi => fi.Name, StringComparer.OrdinalIgnoreCase) : files.OrderByDescending(fi => fi.Name, StringComparer.OrdinalIgnoreCase));

        listViewFiles.BeginUpdate();
        listViewFiles.Items.Clear();
        listViewFiles.Items.AddRange(files.Select(fi => new ListViewItem(fi.Name) { Tag = fi }).ToArray());
        listViewFiles.EndUpdate();
        labelHeader.Text = $"{_directory.Name} ({listViewFiles.Items.Count})";

        // The grid is emptied and refilled from the new list contents.
        panelMulti.ClearItems();
        panelMulti.ReFillItems();
        // Reselects the file last opened in this folder, matched by name regardless of case;
        // nothing is selected if it was filtered out or deleted.
        var last = Files.FirstOrDefault(fi => fi.Name.Equals(_tagging.Taggings.LastSelectedFile, StringComparison.OrdinalIgnoreCase));
        if (last != null)
            panelMulti.SetSelection([last], last);
        _taggingPanel.Refresh();
    }

    /// <summary>
    /// Relies on every item's Tag being the FileInfo set in FillFiles.
    /// </summary>
    private IEnumerable<FileInfo> Files => listViewFiles.Items.Cast<ListViewItem>().Select(item => (FileInfo)item.Tag);

    /// <summary>
    /// Returns null outside 0..Count-1, so callers can pass -1 or Count and test for null.
    /// </summary>
    private FileInfo? FileAt(int index) => index >= 0 && index < listViewFiles.Items.Count ? (FileInfo)listViewFiles.Items[index].Tag : null;

    /// <summary>
    /// Matches by full path and rebuilds the list on each call. It gives -1 for null or for a file
    /// no longer listed; for example, IndexOf(null) + 1 is 0.
    /// </summary>
    private int IndexOf(FileInfo? file) => file == null ? -1 : Files.ToList().FindIndex(fi => fi.FullName == file.FullName);

    /// <summary>The files the tag panel and the context menu act on: the single file, else the grid's selection.</summary>
    internal IReadOnlyList<FileInfo> SelectedFiles => !IsMultiView && _singleFile != null ? [_singleFile] : panelMulti.SelectedFileInfos;

    #endregion

    #region Views

    /// <summary>Opens the file at <paramref name="index"/> in the single view.</summary>
    internal void OpenSingle(int index)
    {
        var file = FileAt(index);
        if (file == null)
            return;
        // Ending the focus edit here saves the areas for the file still open, before _singleFile
        // changes.
        if (pictureBoxMain.FocusEditing)
            ToggleFocusEdit();
        StopPreview();
        // Rotations are committed only when moving to a different file, so reopening the same file
        // keeps them pending.
        if (_singleFile != null && _singleFile.FullName != file.FullName)
            _rotation.Commit();
        _singleFile = file;
        // The list selection mirrors the opened file, so the slideshow and the grid start from it.
        foreach (ListViewItem item in listViewFiles.Items)
            item.Selected = item.Index == index;
        // Marks the taggings changed so the last opened file is written with the next save.
        _tagging.Taggings.LastSelectedFile = file.Name;
        _tagging.Taggings.IsChanged = true;
        // Grid videos are paused while the single view covers them; ShowMulti resumes them.
        panelMulti.PauseVideos();
        panelMulti.Visible = false;
        panelSingle.Visible = true;
        panelSingle.BringToFront();
        _zoom.FitToWindow();
        // Shows the position as 1-based, e.g. index 0 of 12 files gives "(1/12)".
        labelHeader.Text = $"{file.Name} ({index + 1}/{listViewFiles.Items.Count})";
        _playback.Show(file);
        _taggingPanel.Refresh();
    }

    internal void ShowMulti()
    {
        // Leaving the single view saves any focus edit, stops the preview and the video, and
        // commits rotations.
        if (pictureBoxMain.FocusEditing)
            ToggleFocusEdit();
        StopPreview();
        _rotation.Commit();
        _playback.StopVideo();
        var file = _singleFile;
        _singleFile = null;
        panelSingle.Visible = false;
        panelMulti.Visible = true;
        panelMulti.BringToFront();
        panelMulti.UnPauseVideos();
        // Selects the file that was open, so the grid shows where the user was.
        if (file != null)
            panelMulti.SetSelection([file], file);
        if (_directory != null)
            labelHeader.Text = $"{_directory.Name} ({listViewFiles.Items.Count})";
        _taggingPanel.Refresh();
    }

    /// <summary>Moves the single view, or a running slideshow, to the next or previous file; called when a video ends.</summary>
    public void ChangeListViewFocusedItem(bool forward)
    {
        // During a show, the timer is stopped and the next slide is shown at once; ShowSlide
        // starts the timer again.
        if (_slideShow.IsActive)
        {
            _slideShow.Stop();
            ShowSlide(NextIndex(forward));
            return;
        }
        if (IsMultiView)
            return;
        // In the single view it moves one step without wrapping: past either end nothing happens.
        var index = IndexOf(_singleFile) + (forward ? 1 : -1);
        if (index >= 0 && index < listViewFiles.Items.Count)
            OpenSingle(index);
    }

    private void OnRotated(FileInfo file, int quarterTurns)
    {
        // Focus areas are turned with the picture and saved at once.
        _tagging.Taggings.RotateFocus(file, quarterTurns);
        if (_directory != null)
            _tagging.SaveTaggings(_directory.FullName);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Enter keeps the edited areas and Escape drops them; both end the edit and swallow the
        // key.
        if (pictureBoxMain.FocusEditing && keyData is Keys.Enter or Keys.Escape)
        {
            var regions = pictureBoxMain.EndFocusEdit();
            if (keyData == Keys.Enter)
                SaveFocus(regions);
            return true;
        }
        // Escape undoes one thing per press, in this order: the show, then full screen, then the
        // single view. For example, a full-screen slideshow needs two presses to leave full
        // screen.
        switch (keyData)
        {
            case Keys.F11:
                ToggleFullScreen();
                return true;
            case Keys.Escape when _slideShow.IsActive:
                StopSlideShow();
                return true;
            case Keys.Escape when _fullScreen.IsEnabled:
                ToggleFullScreen();
                return true;
            case Keys.Escape when !IsMultiView:
                ShowMulti();
                return true;
        }
        // The path box and the left tabs keep their own keys.
        if (comboBoxPath.Focused || tabControlLeft.ContainsFocus)
            return base.ProcessCmdKey(ref msg, keyData);
        // In the grid, navigation, selection and delete keys go to the grid's own key handler.
        if (IsMultiView && !_slideShow.IsActive && keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Space or Keys.Enter or Keys.Delete)
        {
            panelMulti.DoProcessKeyPreview(ref msg, keyData);
            return true;
        }
        // In the single view, arrows and page keys step through files, plus/minus zoom, and Delete
        // removes the file.
        if (!IsMultiView && !_slideShow.IsActive)
        {
            switch (keyData)
            {
                case Keys.Right:
                case Keys.PageDown:
                    Navigate(true);
                    return true;
                case Keys.Left:
                case Keys.PageUp:
                    Navigate(false);
                    return true;
                case Keys.Add:
                case Keys.Oemplus:
                    ZoomSingleView(true);
                    return true;
                case Keys.Subtract:
                case Keys.OemMinus:
                    ZoomSingleView(false);
                    return true;
                case Keys.Delete:
                    DeleteSelection();
                    return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    #endregion

    #region Slideshow and focus areas

    /// <summary>
    /// Used by GetGroup to decide which neighbouring files can share a slide.
    /// </summary>
    private bool IsImageAt(int index) => FileAt(index) is { } file && FileService.IsImageFile(file);

    private void StartSlideShow()
    {
        // An empty list starts no show.
        if (listViewFiles.Items.Count == 0)
            return;
        // Starts at the open file or the grid's focused file; a file not in the list gives -1,
        // which becomes 0.
        var start = Math.Max(0, IndexOf(_singleFile ?? panelMulti.FocusedFileInfo));
        // Remembers the single view only, so a show started from the grid returns to the grid.
        _singleFileBeforeShow = IsMultiView ? null : _singleFile;
        _slideShow.IsActive = true;
        _slideShow.ShuffleEnabled = _settings.ShuffleShow;
        _slideShow.ImagesPerStep = _settings.SlideShowImageCount;
        _slideShow.Rebuild(listViewFiles.Items.Count, start);
        _slideShow.RestartShuffleAt(listViewFiles.Items.Count, start);
        ShowSlide(start);
    }

    /// <summary>The next or previous slide's list index, starting over when the end is passed.</summary>
    private int NextIndex(bool forward)
    {
        // An index outside the list means the end was passed: the order is rebuilt from 0, and the
        // next slide is the shuffle's current index, or 0 without shuffle.
        var next = _slideShow.GetNextIndex(listViewFiles, forward);
        if (next >= 0 && next < listViewFiles.Items.Count)
            return next;
        _slideShow.Rebuild(listViewFiles.Items.Count, 0);
        return _slideShow.ShuffleEnabled ? _slideShow.CurrentListViewIndex : 0;
    }

    /// <summary>Shows the slide that starts at <paramref name="index"/>: a video in the single view, or a group of pictures.</summary>
    private void ShowSlide(int index)
    {
        // If the index is no longer in the list, the show ends rather than showing nothing.
        var file = FileAt(index);
        if (file == null)
        {
            StopSlideShow();
            return;
        }
        foreach (ListViewItem item in listViewFiles.Items)
            item.Selected = item.Index == index;

        // A video is shown alone in the single view and stays up for PlainSeconds.
        if (!FileService.IsImageFile(file))
        {
            _slideShow.CurrentGroupSize = 1;
            panelShow.Visible = false;
            OpenSingle(index);
            _slideShow.IntervalSeconds = PlainSeconds;
            _slideShow.Start();
            return;
        }

        // The slide's pictures come from GetGroup, which uses IsImageAt; their count tells the
        // show how far the next step jumps.
        var group = _slideShow.GetGroup(listViewFiles.Items.Count, index, IsImageAt);
        _slideShow.CurrentGroupSize = group.Count;
        // Indexes from GetGroup are taken as listed, hence the null-forgiving FileAt.
        var items = group.Select(i => FileAt(i)!).Select(fi => new CollageItem(fi, _tagging.Taggings.GetFocus(fi))).ToList();
        PlayCollage(items, _settings.SlideShowEffects, _settings.SlideShowTransition);
        labelHeader.Text = string.Join(", ", items.Select(item => item.File.Name));
        // The slide lasts as long as its slowest player plus the transition. For example, players
        // planning 9 and 5 seconds give 9 + SlideTransitions.Seconds.
        _slideShow.IntervalSeconds = items.Max(item => FocusShowPlayer.PlannedSeconds(item.Regions.Count, DwellSeconds, PlainSeconds)) + SlideTransitions.Seconds;
        _slideShow.Start();
    }

    /// <summary>Lays the pictures out over the show panel and animates each in its own player.</summary>
    private void PlayCollage(IReadOnlyList<CollageItem> items, bool drift, SlideTransition transition)
    {
        // The single video and the grid's videos stop playing while the collage covers them.
        _playback.StopVideo();
        panelMulti.PauseVideos();
        panelShow.Visible = true;
        panelShow.BringToFront();
        // Aspect ratios feed the layout; an unreadable file counts as square.
        var ratios = items.Select(item => AspectRatio(item.File)).ToList();
        var tiles = SlideShowLayout.Compute(ratios, panelShow.ClientSize.Width, panelShow.ClientSize.Height, gap: 4);
        // Existing players are reused. Extras are disposed from the end, and missing ones are
        // added to the show panel.
        while (_showPlayers.Count > items.Count)
        {
            _showPlayers[^1].Dispose();
            _showPlayers.RemoveAt(_showPlayers.Count - 1);
        }
        while (_showPlayers.Count < items.Count)
        {
            var player = new FocusShowPlayer { ContextMenuStrip = contextMenuTag };
            _showPlayers.Add(player);
            panelShow.Controls.Add(player);
        }
        // Each tile's Index picks both its player and its item, so tile order does not matter.
        foreach (var tile in tiles)
        {
            var player = _showPlayers[tile.Index];
            player.Bounds = new Rectangle(tile.X, tile.Y, tile.Width, tile.Height);
            player.Play(items[tile.Index].File, items[tile.Index].Regions, DwellSeconds, PlainSeconds, drift, transition);
        }
    }

    private static double AspectRatio(FileInfo file)
    {
        try
        {
            using var stream = file.OpenRead();
            // Loads without color management or data validation, only to read the size.
            using var image = Image.FromStream(stream, false, false);
            return (double)image.Width / image.Height;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return 1;
        }
    }

    private void StopSlideShow()
    {
        // Does nothing when no show runs, so LoadDirectory and closing can call it
        // unconditionally.
        if (!_slideShow.IsActive)
            return;
        _slideShow.Stop();
        _slideShow.IsActive = false;
        // Player disposal and hiding the show panel happen before the old view is restored.
        ClearShowPlayers();
        // Gives back the view the show was started from, with its header.
        var index = IndexOf(_singleFileBeforeShow);
        if (index >= 0)
            OpenSingle(index);
        else
            ShowMulti();
    }

    private void ClearShowPlayers()
    {
        foreach (var player in _showPlayers)
            player.Dispose();
        _showPlayers.Clear();
        panelShow.Visible = false;
    }

    private void StopPreview()
    {
        // Only an active preview clears the players, so a running slideshow's players are left
        // alone.
        if (!_previewing)
            return;
        _previewing = false;
        ClearShowPlayers();
    }

    private void SaveFocus(IEnumerable<FocusRegion> regions)
    {
        // Needs an open file and a folder; otherwise the areas are dropped.
        if (_singleFile == null || _directory == null)
            return;
        _tagging.Taggings.SetFocus(_singleFile, regions);
        _tagging.SaveTaggings(_directory.FullName);
    }

    #endregion

    #region IFileContextMenuHost

    /// <summary>
    /// The grid counts as shown whenever the single panel is hidden.
    /// </summary>
    public bool IsMultiView => !panelSingle.Visible;
    public bool IsSlideShowActive => _slideShow.IsActive;
    public bool IsFullScreen => _fullScreen.IsEnabled;
    public int FileCount => listViewFiles.Items.Count;
    public bool HasSelection => SelectedFiles.Count > 0;
    /// <summary>
    /// In the grid, _singleFile is null, so IndexOf gives -1. Forward then asks for index 0, which
    /// is true whenever the list has files.
    /// </summary>
    public bool CanNavigate(bool forward) => FileAt(IndexOf(_singleFile) + (forward ? 1 : -1)) != null;
    /// <summary>
    /// The single-view test comes first, so the null-forgiving _singleFile is used only in the
    /// single view.
    /// </summary>
    public bool CanRotate => !IsMultiView && _rotation.CanRotate(_singleFile!);
    /// <summary>
    /// Focus areas can be edited only for a picture open in the single view, with no show or
    /// preview running.
    /// </summary>
    public bool CanEditFocus => !IsMultiView && !_slideShow.IsActive && !_previewing && _singleFile != null && FileService.IsImageFile(_singleFile);
    public bool IsFocusEditing => pictureBoxMain.FocusEditing;
    public bool CanPreviewFocus => CanEditFocus;
    public bool IsPreviewing => _previewing;
    /// <summary>
    /// Zero when no file is open in the single view.
    /// </summary>
    public int FocusCount => _singleFile == null ? 0 : _tagging.Taggings.GetFocus(_singleFile).Count;
    public bool SlideShowEffects => _settings.SlideShowEffects;
    public SlideTransition SlideShowTransition => _settings.SlideShowTransition;

    public void ToggleSlideShow()
    {
        if (_slideShow.IsActive)
            StopSlideShow();
        else
            StartSlideShow();
    }

    public void ToggleFullScreen()
    {
        _fullScreen.Switch();
        // Full screen also collapses the folder tabs and hides the top bar and header; leaving it
        // shows them again.
        splitMain.Panel1Collapsed = _fullScreen.IsEnabled;
        panelTop.Visible = labelHeader.Visible = !_fullScreen.IsEnabled;
    }

    public void ZoomSingleView(bool zoomIn) => _zoom.ChangeZoom(zoomIn);

    public void Rotate(int quarterTurns) => _rotation.Rotate(_singleFile!, quarterTurns);

    public void ToggleFocusEdit()
    {
        // Ending an edit saves its areas. Starting one fits the picture to the window and loads
        // the saved areas for editing.
        if (pictureBoxMain.FocusEditing)
            SaveFocus(pictureBoxMain.EndFocusEdit());
        else if (CanEditFocus)
        {
            _zoom.FitToWindow();
            pictureBoxMain.BeginFocusEdit(_tagging.Taggings.GetFocus(_singleFile!));
        }
    }

    public void TogglePreview()
    {
        if (_previewing)
        {
            StopPreview();
            return;
        }
        if (!CanPreviewFocus)
            return;
        _previewing = true;
        // The preview plays the open picture's focus areas in a single player, with no transition.
        PlayCollage([new CollageItem(_singleFile!, _tagging.Taggings.GetFocus(_singleFile!))], _settings.SlideShowEffects, SlideTransition.None);
        // The preview ends by itself when that player finishes.
        _showPlayers[0].Finished += (_, _) => StopPreview();
    }

    /// <summary>
    /// Saves an empty set, so the file's focus areas are removed.
    /// </summary>
    public void ClearFocus() => SaveFocus([]);

    public void ToggleSlideShowEffects()
    {
        _settings.SlideShowEffects = !_settings.SlideShowEffects;
        SettingChanged();
    }

    public void SetSlideShowTransition(SlideTransition transition)
    {
        _settings.SlideShowTransition = transition;
        SettingChanged();
    }

    public void Navigate(bool forward) => ChangeListViewFocusedItem(forward);

    public void DeleteSelection()
    {
        // Copied because deleting and refilling change the selection.
        var files = SelectedFiles.ToList();
        if (files.Count == 0 || _directory == null)
            return;
        if (_settings.ConfirmDelete && MessageBox.Show(this,
                files.Count == 1 ? $"Delete '{files[0].Name}'?" : $"Delete {files.Count} files?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // The first file's position and the view mode are kept, to reopen the neighbouring file
        // afterwards.
        var index = IndexOf(files[0]);
        var single = !IsMultiView;
        // Pending rotations of these files are discarded, and the shown media and picture are
        // cleared before the files are deleted.
        _rotation.Discard(files);
        _playback.ClearMedia();
        pictureBoxMain.SetImageLocation(null);
        foreach (var file in files)
        {
            file.Delete();
            // Each file's tagging goes with it; the taggings are saved once after the loop.
            _tagging.RemoveFile(file);
        }
        _tagging.Taggings.IsChanged = true;
        _tagging.SaveTaggings(_directory.FullName);
        _singleFile = null;
        FillFiles();
        // In the single view, the file now at the old position opens. For example, deleting index
        // 4 of 5 leaves 4 files and opens index min(4, 3) = 3. If no files are left, the grid is
        // shown.
        if (single && listViewFiles.Items.Count > 0)
            OpenSingle(Math.Min(index, listViewFiles.Items.Count - 1));
        else
            ShowMulti();
    }

    public void ShowSelectionInExplorer()
    {
        // Starts one Explorer with /select for each selected file.
        foreach (var file in SelectedFiles)
            Process.Start("explorer.exe", "/select,\"" + file.FullName + "\"");
    }

    /// <summary>
    /// The first selected file, or null when there is none, is passed on.
    /// </summary>
    public void SetWallpaper(Wallpaper.Style style) => Wallpaper.Set(SelectedFiles.FirstOrDefault(), style);

    #endregion
}
