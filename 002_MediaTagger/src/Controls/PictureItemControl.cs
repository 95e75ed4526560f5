/*
 * Shows one file as a tile: its name in a text box plus either a picture box or a VLC video view
 * that is borrowed from the parent IMediaPanel and handed back when the tile scrolls away.
 * UpdateUserVisibleProperties measures the tile against its parent Panel, stores the result, and
 * borrows or returns the display control around raising UserVisibleChanged. Mouse events from the
 * tile and from each borrowed control are forwarded as the Was* events, and a click also toggles
 * selection. Player commands go through AsyncExecuteOnMediaPlayer, which records each pending
 * command in Callbacks, drops repeats of some command names and queues the rest on the player.
 * ProcessCallback drops a command if the tile's player changed while it waited.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text;
using LibVLCSharp.Shared;
using MediaTagger.Logic;
using MediaTagger.Services;

namespace MediaTagger.Controls;

public partial class PictureItemControl : UserControl
{
    private FileInfo _fileInfo;
    private bool _isSelected;
    private bool _isFocused;
    public event EventHandler<EventArgs> WasClicked;
    public event EventHandler<EventArgs> WasDoubleClicked;
    public event EventHandler<EventArgs> WasMouseHover;
    public event EventHandler<EventArgs> WasMouseEnter;
    public event EventHandler<EventArgs> WasMouseLeave;
    /// <summary>
    /// Empty text when no file is set.
    /// </summary>
    public string FileSizeString => FileInfo != null ? FileInfo.Length.ToFileSize() : "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsVideo { get; set; }

    /// <summary>
    /// LibVLC reports Length in milliseconds, so integer division gives whole seconds, e.g. 95500
    /// ms gives 95; -1 means no video view is borrowed.
    /// </summary>
    public long VideoLength
    {
        get
        {
            var mediaPlayer = MediaPlayer;
            if (mediaPlayer == null)
                return -1;

            return mediaPlayer.Length / 1000;
        }
    }
    
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsUserVisible { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsFullUserVisible { get; set; }
    public LibVLCSharp.WinForms.VideoView? VlcControl => vlcControl;
    public LibVLCSharp.Shared.MediaPlayer? MediaPlayer => VlcControl?.MediaPlayer;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public FileInfo FileInfo
    {
        get => _fileInfo;
        set
        {
            // Compared by reference, so a new FileInfo for the same path still refreshes IsVideo
            // and the label.
            if (ReferenceEquals(value, _fileInfo))
                return;

            _fileInfo = value;
            // IsVideo decides which kind of control CreateOrFreeControlIfNeeded borrows and
            // returns.
            IsVideo = _fileInfo != null && FileService.IsVideoFile(_fileInfo.Name);
            // The label is the control's Name plus the file name; with a null file it ends in " -
            // ".
            textBoxFileName.Text = Name + " - " + _fileInfo?.Name;

            textBoxFileName.Invalidate();
        }
    }

    /// <summary>
    /// Needs FileInfo to be set; FullName is read without a null check.
    /// </summary>
    public Uri FileUri => new Uri(FileInfo.FullName);

    public string FileName => FileInfo?.Name;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
                return;

            _isSelected = value;

            BorderStyle = IsSelected ? BorderStyle.FixedSingle : BorderStyle.None;
            BackColor = IsSelected ? Color.Aqua : Color.Black;

            Invalidate();
        }
    }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsFocused
    {
        get => _isFocused;
        set
        {
            if (_isFocused == value)
                return;

            _isFocused = value;

            // Border and background still follow IsSelected; focus itself only changes the file
            // name colours below.
            BorderStyle = IsSelected ? BorderStyle.FixedSingle : BorderStyle.None;
            BackColor = IsSelected ? Color.Aqua : Color.Black;

            textBoxFileName.BackColor = _isFocused ? Color.White : Color.Black;
            textBoxFileName.ForeColor = _isFocused ? Color.Black : Color.White;

            Invalidate();
        }
    }

    public VisibilityType VisibilityType { get; private set; }

    /// <summary>
    /// Compares screen rectangles of the tile and the parent panel's client area; partial cases are
    /// judged on the vertical overlap only.
    /// </summary>
    public VisibilityType GetVisibilityType()
    {
        var panel = Parent as Panel;
        // Without a Panel parent there is nothing to clip against, so the tile counts as fully
        // visible.
        if (panel == null)
            return VisibilityType.Visible;

        var visiblePosition = RectangleToScreen(ClientRectangle);
        Rectangle imagePanelPos = new Rectangle(panel.PointToScreen(Point.Empty), panel.ClientSize);

        var intersection = VisibilityType.Invisible;
        if (imagePanelPos.IntersectsWith(visiblePosition))
        {
            intersection = VisibilityType.Visible;
            // A tile that is only clipped sideways skips both inner checks, because the rest of
            // the panel below its top is at least its full height, so it stays
            // PartialVisibleMoreThenHalf.
            if (!imagePanelPos.Contains(visiblePosition))
            {
                intersection = VisibilityType.PartialVisibleMoreThenHalf;
                // Example with height 127: half is 63, tile top 50 px above the panel top leaves
                // 77 px showing, which is MoreThenHalf; a tile 100 px above leaves 27 px, which is
                // PartialVisible.
                int half = visiblePosition.Height / 2;
                if (visiblePosition.Y < imagePanelPos.Y)
                {
                    if (visiblePosition.Height - (imagePanelPos.Y - visiblePosition.Y) < half)
                        intersection = VisibilityType.PartialVisible;
                }
                else if (imagePanelPos.Y + imagePanelPos.Height - visiblePosition.Y < half)
                    intersection = VisibilityType.PartialVisible;
            }
        }

        return intersection;
    }

    public bool IsUserControlVisibleForUser => GetVisibilityType() != VisibilityType.Invisible;

    /// <summary>
    /// Passing true borrows the control that fits IsVideo, and passing false hands it back. Nothing
    /// happens without an IMediaPanel parent.
    /// </summary>
    public void CreateOrFreeControlIfNeeded(bool create)
    {
        if (IsDisposed)
            return;

        if (Parent is not IMediaPanel mediaPanel)
            return;

        if (IsVideo)
        {
            if (!create)
            {
                if (vlcControl != null)
                {
                    vlcControl.MouseClick -= Control_MouseClick;
                    vlcControl.MouseDoubleClick -= Control_MouseDoubleClick;
                    vlcControl.MouseHover -= Control_MouseHover;
                    vlcControl.MouseEnter -= Control_MouseEnter;
                    vlcControl.MouseLeave -= Control_MouseLeave;
                    // Leaves the panel's VideoHanding set before the view goes back to the pool.
                    mediaPanel.VideoHanding.Remove(this);

                    Controls.Remove(vlcControl);
                    mediaPanel?.FreeVideoControl(this);
                    // Queued while vlcControl is still set, because MediaPlayer is read through it
                    // and would be null after the next assignment. The stop runs only if the view
                    // has no parent at run time, so a view already taken by another tile keeps
                    // playing.
                    AsyncExecuteOnMediaPlayer("CreateOrFreeControlIfNeeded_StopVideo", (MediaPlayer mpToUse, LibVLCSharp.WinForms.VideoView vlcToUse) =>
                    {
                        if (mpToUse.HasMedia() && vlcToUse.Parent == null)
                        {
                            mpToUse.Stop();
                            mpToUse.ClearMedia();
                        }
                    });
                    vlcControl = null;
                }
            }
            else if (vlcControl == null)
            {
                // The pool can be empty; the field then stays null and a later call with true
                // tries again.
                vlcControl = mediaPanel.GetFreeVideoControl();
                if (vlcControl == null)
                    return;
                
                vlcControl.MouseClick += Control_MouseClick;
                vlcControl.MouseDoubleClick += Control_MouseDoubleClick;
                vlcControl.MouseHover += Control_MouseHover;
                vlcControl.MouseEnter += Control_MouseEnter;
                vlcControl.MouseLeave += Control_MouseLeave;

                Controls.Add(vlcControl);
            }
        }
        else
        {
            if (!create)
            {
                if (pictureBox != null)
                {
                    pictureBox.MouseClick -= Control_MouseClick;
                    pictureBox.MouseDoubleClick -= Control_MouseDoubleClick;
                    pictureBox.MouseHover -= Control_MouseHover;
                    pictureBox.MouseEnter -= Control_MouseEnter;
                    pictureBox.MouseLeave -= Control_MouseLeave;
                    // Clears the image before the picture box goes back to the pool.
                    pictureBox.SetImageLocation(null);

                    Controls.Remove(pictureBox);

                    mediaPanel?.FreeImageControl(this);

                    pictureBox = null;
                }
            }
            else if (pictureBox == null)
            {
                pictureBox = mediaPanel.GetFreeImageControl();
                if (pictureBox == null)
                    return;
                
                pictureBox.MouseClick += Control_MouseClick;
                pictureBox.MouseDoubleClick += Control_MouseDoubleClick;
                pictureBox.MouseHover += Control_MouseHover;
                pictureBox.MouseEnter += Control_MouseEnter;
                pictureBox.MouseLeave += Control_MouseLeave;

                Controls.Add(pictureBox);
                // The image is set only after the picture box is added to this tile.
                pictureBox.SetImageLocation(_fileInfo);
                pictureBox.Invalidate();
            }
        }
    }

    public bool IsPlayingVideo => MediaPlayer?.State == VLCState.Playing;
    public bool IsPausedVideo => MediaPlayer?.State == VLCState.Paused;
    /// <summary>
    /// A picture always counts as having a preview; a video counts only while its player is playing
    /// or paused.
    /// </summary>
    public bool GotVideoPreview => !IsVideo || IsPlayingVideo || IsPausedVideo;

    /// <summary>
    /// Pending player commands, keyed by AsyncInfo instance; the byte value is unused, so the
    /// dictionary works as a concurrent set.
    /// </summary>
    public ConcurrentDictionary<AsyncInfo, byte> Callbacks = new();
    public PictureItemControl()
    {
        InitializeComponent();

        this.Disposed += OnDispose;
        this.MouseClick += Control_MouseClick;
        this.MouseDoubleClick += Control_MouseDoubleClick;
        this.MouseHover += Control_MouseHover;
        this.MouseEnter += Control_MouseEnter;
        this.MouseLeave += Control_MouseLeave;

        // At this point only the designer's child controls exist; borrowed controls are wired in
        // CreateOrFreeControlIfNeeded.
        foreach(Control controlLoop in Controls)
        {
            controlLoop.MouseClick += Control_MouseClick;
            controlLoop.MouseDoubleClick += Control_MouseDoubleClick;
            controlLoop.MouseHover += Control_MouseHover;
            controlLoop.MouseEnter += Control_MouseEnter;
            controlLoop.MouseLeave += Control_MouseLeave;
        }
    }

    /// <summary>
    /// Hands any borrowed picture box or video view back to the panel.
    /// </summary>
    public void CleanUp()
    {
        CreateOrFreeControlIfNeeded(false);
    }

    private void OnDispose(object? sender, EventArgs e)
    {
        // Cleaned up first: clearing FileInfo also clears IsVideo, which decides what is handed back.
        CleanUp();

        FileInfo = null!;

        textBoxFileName.Dispose();
    }


    private void Control_MouseDoubleClick(object? sender, MouseEventArgs e)
    {
        WasDoubleClicked?.Invoke(this, EventArgs.Empty);
    }

    private void Control_MouseClick(object? sender, MouseEventArgs e)
    {
        // Selection is toggled before WasClicked is raised, so handlers see the new state.
        IsSelected = !IsSelected;
        WasClicked?.Invoke(this, EventArgs.Empty);
    }
    private void Control_MouseHover(object? sender, EventArgs e)
    {
        WasMouseHover?.Invoke(this, EventArgs.Empty);
    }

    private void Control_MouseEnter(object? sender, EventArgs e)
    {
        WasMouseEnter?.Invoke(this, EventArgs.Empty);
    }

    private void Control_MouseLeave(object? sender, EventArgs e)
    {
        WasMouseLeave?.Invoke(this, EventArgs.Empty);
    }
    public event EventHandler<EventArgs> UserVisibleChanged;

    /// <summary>
    /// With null the visibility is measured, with true it is measured too, and with false the tile
    /// is treated as Invisible without measuring. IsUserVisible follows the argument even when the
    /// stored VisibilityType is unchanged and the method returns early.
    /// </summary>
    public void UpdateUserVisibleProperties(bool? visibilityToUse = null)
    {
        VisibilityType visibility = VisibilityType.Invisible;
        if (visibilityToUse == null)
        {
            visibility = GetVisibilityType();
            visibilityToUse = visibility != VisibilityType.Invisible;
        }
        else if (visibilityToUse.Value)
            visibility = GetVisibilityType();

        bool visible = visibilityToUse.Value;
        IsUserVisible = visible;

        if (VisibilityType == visibility)
            return;

        VisibilityType = visibility;

        if (IsVideo)
        {
            // Videos get a view only when at least half is showing, while pictures use the
            // argument alone.
            visible = VisibilityType == VisibilityType.Visible || VisibilityType == VisibilityType.PartialVisibleMoreThenHalf;
            // The control is created before UserVisibleChanged so handlers can find it, and freed
            // only after the event so handlers still see it.
            if (visible)
                CreateOrFreeControlIfNeeded(visible);

            UserVisibleChanged?.Invoke(this, EventArgs.Empty);

            if (!visible)
                CreateOrFreeControlIfNeeded(visible);
        }
        else
        {
            if (visible)
                CreateOrFreeControlIfNeeded(visible);

            UserVisibleChanged?.Invoke(this, EventArgs.Empty);

            if (!visible)
                CreateOrFreeControlIfNeeded(visible);
        }
    }


    /// <summary>
    /// Queues a pause for a playing video, so UnpauseVideo resumes it where it was; the state is
    /// checked again inside the callback because it can change while the command waits.
    /// </summary>
    internal void PauseVideo()
    {
        if (IsPlayingVideo)
        {
            this.AsyncExecuteOnMediaPlayer("PauseVideo", delegate (MediaPlayer mpToUse, LibVLCSharp.WinForms.VideoView vlcView)
            {
                if (IsPlayingVideo)
                    mpToUse.SetPause(true);
            });
        }
    }
    internal void UnpauseVideo()
    {
        if (IsPausedVideo)
        {
            // A media panel parent starts playback itself; otherwise the player is resumed here,
            // muted and at volume zero.
            if (Parent is IMediaPanel mediaPanel)
                mediaPanel.PlayVideo(this);
            else
                this.AsyncExecuteOnMediaPlayer("UnpauseVideo", delegate (MediaPlayer mpToUse, LibVLCSharp.WinForms.VideoView vlcView)
                {
                    if (!IsPlayingVideo)
                    {
                        mpToUse.Mute = true;
                        mpToUse.Volume = 0;
                        mpToUse.Play();
                    }
                });
        }
    }
    /// <summary>
    /// Builds a one-line status text: label, media kind, playback state, length, size and the names
    /// of pending commands.
    /// </summary>
    public override string ToString()
    {
        StringBuilder info = new StringBuilder(textBoxFileName?.Text);
        var player = IsVideo ? MediaPlayer : null;
        if(IsVideo)
        {
            info.Append(" Video ");
            if (player == null)
                info.Append("(no control)");
            else
            {
                // Any state other than playing is shown as "paused".
                string running = IsPlayingVideo ? "playing" : "paused";
                info.Append($"({running} @{player.Fps})");
                // Length in milliseconds becomes minutes and seconds without zero padding, e.g.
                // 125000 ms gives "2:5".
                int seconds = (int)player.Length / 1000;
                int minutes = seconds / 60;
                seconds %= 60;
                info.Append($" {minutes}:{seconds}");

            }
        }
        else
            info.Append("Foto");

        info.Append($", {FileSizeString}");

        if (player != null)
        {
            var count = Callbacks.Count;
            if (count > 0)
            {
                info.Append($", {count} callbacks: ");
                foreach (var item in Callbacks.Keys)
                    info.Append(item.Info + ",");
            }
        }

        return info.ToString();
    }
    /// <summary>
    /// Command names that are dropped when a command with the same name is still waiting in
    /// Callbacks.
    /// </summary>
    static readonly HashSet<string> RedundantWhilePending = new()
    {
        "MediaPlayer_Playing_PauseIfNeeded",
        "PauseVideoBecauseOtherItemHoover",
        "VlcControlPanel_VlcMediaPlayer_PositionChanged",
        "VlcControlPanel_vlcControl_Playing",
        "Item_WasMouseEnter_ToPlay",
        "RealPlayVideo",
        "UpdateControlsOfControlPanel",
        "VlcControlPanel_OnMediaChanged",
        "StopVideoBecauseRessources",
        "PauseVideo",
        "CreateOrFreeControlIfNeeded_StopVideo"
    };

    /// <summary>
    /// Command names that still run after the tile's player has changed.
    /// </summary>
    static readonly HashSet<string> RunEvenIfPlayerChanged = new()
    {
        "CreateOrFreeControlIfNeeded_StopVideo",
        "CreateOrFreeControlIfNeeded_DeRegisterEvent",
        "StartItemQueue",
        "VlcControlPanelDeregister"
    };
    public void AsyncExecuteOnMediaPlayer(string callerText, Action<LibVLCSharp.Shared.MediaPlayer, LibVLCSharp.WinForms.VideoView> callback)
    {
        var mp = MediaPlayer;
        if (mp == null)
            return;

        // Example: a second "PauseVideo" queued before the first one runs is dropped, while a name
        // not in the set is queued every time.
        if (RedundantWhilePending.Contains(callerText) && Callbacks.Keys.Any(x => x.Info == callerText))
            return; // filter out "UpdateControlsOfControlPanel" when allready "UpdateControlsOfControlPanel" is pending

        // The view at queue time is captured and passed to the callback, even if the field changes
        // before it runs.
        var control = vlcControl;
        var info = new AsyncInfo(callback, callerText);
        Callbacks.TryAdd(info, 0);
        // The player captured here is the one that runs the command and is compared with the
        // current MediaPlayer in ProcessCallback.
        mp.RunQueued((mp) => ProcessCallback(info, mp, control));
    }
    void ProcessCallback(AsyncInfo info, MediaPlayer mpToUse, LibVLCSharp.WinForms.VideoView vlcControlToUse)
    {
        // Removed before running, so the same name can be queued again even if this callback
        // throws.
        Callbacks.TryRemove(info, out _);

        //if it control reuased for other media etc.
        if (!RunEvenIfPlayerChanged.Contains(info.Info) && mpToUse != MediaPlayer)
            return;

        // A failing command is logged with its caller name and the tile's Name and does not
        // propagate.
        try
        {
            info.Calback.Invoke(mpToUse, vlcControlToUse);

        }
        catch (Exception ex)
        {
            AppLog.Error($"Player command '{info.Info}' for item {Name} failed", ex);
        }
    }

}
