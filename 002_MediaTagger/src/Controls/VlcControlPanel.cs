/*
 * Drives a LibVLCSharp MediaPlayer from a strip of WinForms controls and mirrors the player's
 * state back onto them. Assigning ItemControl or VlcControl moves the player event subscriptions
 * from the previous VideoView's player to the new one. Player-side work goes through an item
 * control's AsyncExecuteOnMediaPlayer when one is set, otherwise through the player's RunQueued,
 * and UI changes come back through RunOnUi. Playing, Paused, MediaChanged, PositionChanged and
 * EndReached events refresh the time label, the position bar and the play button text. Dragging
 * the position bar pauses on mouse down, seeks on value change and resumes on mouse up if the
 * player was playing. Lengths and positions are kept in whole seconds and shown as
 * minutes:seconds.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using MediaTagger.Logic;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MediaTagger.Controls
{
  public class VlcControlPanel : UserControl
  {
    #region Fields

    /// <summary>
    /// When set, player work is routed through this item's AsyncExecuteOnMediaPlayer, and
    /// AllowSound turns false, so playback is muted.
    /// </summary>
    private PictureItemControl _itemControl;
    private bool _isMuteControl;
    private VideoView _vlcControl;
    /// <summary>
    /// Media length in whole seconds. The next two fields split it into minutes and leftover
    /// seconds for VideoLengthString, so 125 s gives 2 and 5.
    /// </summary>
    private int TotalVideoLengthInSeconds;
    private int VideoLengthInSeconds;
    private int VideoLengthInMinutes;

    /// <summary>
    /// Set by mouse up just before resuming play, so the next Playing event is consumed once and
    /// does not reset the position bar to zero.
    /// </summary>
    public bool _ignoreNextPlayEvent;

    private int _positionUpdatePending; // 0 = idle, 1 = queued

    private IContainer components;
    private Button buttonPlayPause;
    private CustomTrackBar trackBarPosition;
    private Label labelTime;
    internal TrackBar trackBarVolume;
    private Label labelVolume;
    private Button buttonAdjust;

    /// <summary>
    /// True while trackBarPosition_ValueChanged issues a seek. The position handlers skip their
    /// updates while it is set.
    /// </summary>
    private bool _isTracking;
    /// <summary>
    /// Remembers whether the player was playing at mouse down on the position bar, so that mouse up
    /// resumes only in that case.
    /// </summary>
    private bool _playAfterDragPosEnd;

    #endregion Fields

    #region Properties

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public FormMain MainForm { get; internal set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool PlayNextVideoOnEndReached { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsMuteControl
    {
      get => _isMuteControl;
      set
      {
        // Setting the same value does nothing. A change moves the volume bar to 0 or 100, and
        // trackBarVolume_ValueChanged then passes that to the player.
        if (_isMuteControl != value)
        {
          _isMuteControl = value;
          trackBarVolume.Value = _isMuteControl ? 0 : 100;
        }
      }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public PictureItemControl ItemControl
    {
      get => _itemControl;
      set
      {
        if (_itemControl == value)
        {
          return;
        }

        // This runs while _itemControl still holds the old item, so RunOnPlayer routes the detach
        // through the old item before the new one is stored.
        if (_itemControl != null)
        {
          VlcControl = null;
        }

        _itemControl = value;
        VlcControl = _itemControl?.VlcControl;
      }
    }

    /// <summary>
    /// Sound is only allowed when there is no item control. Item panels play muted and have their
    /// volume forced to 0.
    /// </summary>
    private bool AllowSound => ItemControl is null;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public VideoView VlcControl
    {
      get => _vlcControl;
      set
      {
        if (_vlcControl == value)
        {
          return;
        }

        // Dock is read before the swap. A panel that does not fill its parent counts as the root
        // player: only it subscribes EndReached, handles clicks and the wheel on the video, and
        // scrolls the position bar with the wheel.
        bool isRootPlayer = Dock != DockStyle.Fill;

        VideoView prev = _vlcControl;
        // The previous view is unhooked first, otherwise its player's events would keep updating
        // this panel after the switch.
        if (prev != null)
        {
          if (prev.MediaPlayer != null)
          {
            RunOnPlayer(prev.MediaPlayer, nameof(VlcControlPanel) + "Deregister", DetachPlayerEvents);
          }
          prev.Click -= buttonPlayPause_Click;
          prev.MouseWheel -= _vlcControl_MouseWheel;
        }

        _vlcControl = value;
        VideoView current = _vlcControl;

        if (current != null)
        {
          if (current.MediaPlayer != null)
          {
            RunOnPlayer(current.MediaPlayer, nameof(VlcControlPanel) + "Register", hookMediaPlayer =>
              {
                AttachPlayerEvents(hookMediaPlayer, isRootPlayer);
              });
          }

          // A click on the video toggles play and pause, and the wheel changes volume, but only
          // for a root panel without an item control.
          if (isRootPlayer && ItemControl is null)
          {
            current.Click += buttonPlayPause_Click;
            current.MouseWheel += _vlcControl_MouseWheel;
          }

          trackBarPosition.AllowMouseWheel = isRootPlayer;
        }

        // This also runs when the value is null, which disables the play button.
        UpdateControls();
      }
    }

    /// <summary>
    /// The parts are not zero-padded, so 2 min 5 s shows as "2:5".
    /// </summary>
    public string VideoLengthString => VideoLengthInMinutes + ":" + VideoLengthInSeconds;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Point TrackBarInitLocation { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int WidthDiffForTrackBar { get; set; }

    /// <summary>
    /// True when there is no main form, or when this panel drives MainForm.videoBoxMain. Other
    /// panels show only a full-width position bar.
    /// </summary>
    public bool VisibleDetailItems => MainForm == null || VlcControl == MainForm.videoBoxMain;

    #endregion Properties

    #region Constructors

    public VlcControlPanel()
    {
      InitializeComponent();
      // Records the designer layout so UpdateControls can restore the bar after stretching it.
      // WidthDiffForTrackBar keeps the bar's right margin as the panel resizes.
      TrackBarInitLocation = trackBarPosition.Location;
      WidthDiffForTrackBar = Width - trackBarPosition.Width;
      UpdateControls();
      Disposed += OnDispose;
    }

    /// <summary>
    /// Removes the view's Click and MouseWheel handlers so the VideoView stops calling into this
    /// panel, then drops the references.
    /// </summary>
    private void OnDispose(object sender, EventArgs e)
    {
      if (_vlcControl != null)
      {
        _vlcControl.Click -= buttonPlayPause_Click;
        _vlcControl.MouseWheel -= _vlcControl_MouseWheel;
        _vlcControl = null;
        MainForm = null;
      }
    }

    /// <summary>
    /// With an item control, work gets the player that AsyncExecuteOnMediaPlayer supplies
    /// (mpToUse), not the player argument. Otherwise the argument's RunQueued is used.
    /// </summary>
    private void RunOnPlayer(MediaPlayer player, string callerText, Action<MediaPlayer> work)
    {
      if (ItemControl != null)
      {
        ItemControl.AsyncExecuteOnMediaPlayer(callerText, (mpToUse, _) =>
        {
          work(mpToUse);
        });
      }
      else
      {
        player.RunQueued(work);
      }
    }

    /// <summary>
    /// Only root players subscribe EndReached, so only they advance to the next listed video.
    /// </summary>
    private void AttachPlayerEvents(MediaPlayer mp, bool isRootPlayer)
    {
      mp.Paused += _vlcControl_Paused;
      mp.Playing += _vlcControl_Playing;
      mp.MediaChanged += VlcMediaPlayer_MediaChanged;
      mp.PositionChanged += VlcMediaPlayer_PositionChanged;
      if (isRootPlayer)
      {
        mp.EndReached += VlcMediaPlayer_EndReached;
      }
    }

    private void DetachPlayerEvents(MediaPlayer mp)
    {
      mp.Paused -= _vlcControl_Paused;
      mp.Playing -= _vlcControl_Playing;
      mp.MediaChanged -= VlcMediaPlayer_MediaChanged;
      mp.PositionChanged -= VlcMediaPlayer_PositionChanged;
      mp.EndReached -= VlcMediaPlayer_EndReached;
    }

    /// <summary>
    /// When called from another thread, the action is marshalled with BeginInvoke. Disposal or
    /// handle loss can happen between the IsDisposed check and the invoke; those exceptions are
    /// swallowed and the action simply does not run.
    /// </summary>
    private void RunOnUi(Action action)
    {
      if (IsDisposed)
      {
        return;
      }
      try
      {
        if (InvokeRequired)
        {
          BeginInvoke(action);
        }
        else
        {
          action();
        }
      }
      catch (ObjectDisposedException)
      {
      }
      catch (InvalidOperationException)
      {
      }
    }

    #endregion Constructors

    #region Events

    private void UpdateControls()
    {
      buttonPlayPause.Enabled = VlcControl != null;
      if (ItemControl is null)
      {
        MediaPlayer mp = VlcControl?.MediaPlayer;
        if (mp != null)
        {
          mp.RunQueued(UpdatePositionControls);
        }
        else
        {
          // With no player, the label reads "0/0:0".
          labelTime.Text = 0 + "/" + 0 + ":" + 0;
        }
      }
      else
      {
        ItemControl.AsyncExecuteOnMediaPlayer("UpdateControlsOfControlPanel", (mpToUse, _) => UpdatePositionControls(mpToUse));
      }
      if (VlcControl is not null)
      {
        bool isVisibleDetailItems = VisibleDetailItems;
        buttonPlayPause.Visible = isVisibleDetailItems;
        labelTime.Visible = isVisibleDetailItems;
        trackBarVolume.Visible = isVisibleDetailItems;
        labelVolume.Visible = isVisibleDetailItems;
        buttonAdjust.Visible = isVisibleDetailItems;
        if (isVisibleDetailItems)
        {
          trackBarPosition.Location = TrackBarInitLocation;
          // With the designer sizes, panel 535 and bar 280 give a difference of 255. A panel
          // resized to 735 therefore gets a 480-wide bar.
          trackBarPosition.Width = Width - WidthDiffForTrackBar;
        }
        else
        {
          trackBarPosition.Location = new Point(0, 0);
          // Non-detail panels stretch the bar across the parent's width, or across the panel's own
          // width when there is no parent.
          trackBarPosition.Width = Parent?.Width ?? Width;
        }
      }
    }

    private void UpdatePositionControls(MediaPlayer mpToUse)
    {
      // Length is in milliseconds, so 125400 becomes 125 s. An unknown length of -1 becomes 0, and
      // that leaves Maximum at 0.
      TotalVideoLengthInSeconds = (int)mpToUse.Length / 1000;
      RunOnUi(() =>
      {
        trackBarPosition.Maximum = TotalVideoLengthInSeconds;
        VideoLengthInMinutes = TotalVideoLengthInSeconds / 60;
        // With 125 s: minutes 2, seconds 125 - 120 = 5, label "0/2:5".
        VideoLengthInSeconds = TotalVideoLengthInSeconds;
        VideoLengthInSeconds -= VideoLengthInMinutes * 60;
        labelTime.Text = 0 + "/" + VideoLengthString;
      });
    }

    public void TogglePlayPause()
    {
      buttonPlayPause_Click(this, EventArgs.Empty);
    }

    /// <summary>
    /// On the main panel, a click while the tag context menu is open only closes the menu and does
    /// not toggle playback.
    /// </summary>
    private void buttonPlayPause_Click(object sender, EventArgs e)
    {
      MediaPlayer mp = VlcControl?.MediaPlayer;
      if (mp is null)
      {
        return;
      }
      if (ItemControl is null)
      {
        if (MainForm != null && MainForm.contextMenuTag.Visible)
        {
          MainForm.contextMenuTag.Close();
          return;
        }
      }
      // Captured on the calling thread before the queued lambda runs.
      bool allowSound = AllowSound;
      mp.RunQueued(mpLocal =>
      {
        if (mpLocal.IsPlaying)
        {
          mpLocal.Pause();
        }
        else
        {
          // Mute is reapplied on every start, so the player is unmuted only when AllowSound is
          // true.
          mpLocal.Mute = !allowSound;
          mpLocal.Play();
        }
      });
    }

    private void _vlcControl_MouseWheel(object sender, MouseEventArgs e)
    {
      const int StepPercent = 10;
      // Each wheel event steps by 10 whatever the size of Delta, clamped to the bar's range of
      // 0..200. For example, 195 plus one notch up gives 200.
      int newValue = Math.Clamp(trackBarVolume.Value + (e.Delta > 0 ? StepPercent : -StepPercent), trackBarVolume.Minimum, trackBarVolume.Maximum);
      // Assigning only on change avoids a needless ValueChanged and volume update.
      if (newValue != trackBarVolume.Value)
      {
        trackBarVolume.Value = newValue;
      }
    }

    private void trackBarVolume_ValueChanged(object sender, EventArgs e)
    {
      labelVolume.Text = $"Volume {trackBarVolume.Value} %";
      // The bar's 0..200 value goes straight to the player volume. Item panels always get 0.
      var volumeToSet = AllowSound ? trackBarVolume.Value : 0;
      VlcControl?.MediaPlayer?.RunQueued(mp => mp.Volume = volumeToSet);
    }

    private void VlcMediaPlayer_MediaChanged(
      object sender,
      MediaPlayerMediaChangedEventArgs e)
    {
      // Only detail panels react to a media change.
      if (!VisibleDetailItems)
        return;

      if (ItemControl is null)
      {
        VlcControl?.MediaPlayer?.RunQueued(OnMediaChanged);
      }
      else
      {
        ItemControl.AsyncExecuteOnMediaPlayer(
          nameof(VlcControlPanel) + "_" + nameof(VlcMediaPlayer_MediaChanged),
          (mpToUse, _) => OnMediaChanged(mpToUse));
      }
    }

    private void OnMediaChanged(MediaPlayer mpToUse)
    {
      RunOnUi(UpdateControls);

      // Item players are muted again after every media change.
      if (ItemControl != null)
      {
        ItemControl.AsyncExecuteOnMediaPlayer(nameof(VlcControlPanel) + "_" + nameof(OnMediaChanged), (mpToUse, _) =>
        {
          mpToUse.Mute = true;
          mpToUse.Volume = 0;
        });
      }
    }

    private void _vlcControl_Playing(object sender, EventArgs e)
    {
      // Consumed once, so only the Playing event caused by mouse up is skipped.
      if (_ignoreNextPlayEvent)
      {
        _ignoreNextPlayEvent = false;
        return;
      }

      if (ItemControl is null)
      {
        VlcControl?.MediaPlayer?.RunQueued(UpdateGuiOnVlcControlPlaying);
      }
      else
      {
        ItemControl.AsyncExecuteOnMediaPlayer(nameof(VlcControlPanel) + nameof(_vlcControl_Playing), (mpToUse, _) => UpdateGuiOnVlcControlPlaying(mpToUse));
      }
    }

    private void UpdateGuiOnVlcControlPlaying(MediaPlayer mpToUse)
    {
      TotalVideoLengthInSeconds = (int)mpToUse.Length / 1000;
      RunOnUi(() =>
      {
        // The handler is detached so the reset does not seek. Resetting Value before changing
        // Maximum keeps the value in range.
        trackBarPosition.ValueChanged -= trackBarPosition_ValueChanged;
        trackBarPosition.Value = trackBarPosition.Minimum;
        trackBarPosition.Maximum = TotalVideoLengthInSeconds;
        trackBarPosition.ValueChanged += trackBarPosition_ValueChanged;
        VideoLengthInMinutes = TotalVideoLengthInSeconds / 60;
        VideoLengthInSeconds = TotalVideoLengthInSeconds;
        VideoLengthInSeconds -= VideoLengthInMinutes * 60;
        labelTime.Text = 0 + "/" + VideoLengthString;
        buttonPlayPause.Text = "Pause";
      });
    }

    private void _vlcControl_Paused(object sender, EventArgs e)
    {
      RunOnUi(() =>
      {
        if (!buttonPlayPause.IsDisposed)
        {
          buttonPlayPause.Text = "Play";
        }
      });
    }

    /// <summary>
    /// This handler is only subscribed for root players.
    /// </summary>
    private void VlcMediaPlayer_EndReached(object sender, EventArgs e)
    {
      if (MainForm == null)
      {
        return;
      }
      RunOnUi(() =>
      {
        trackBarPosition.ValueChanged -= trackBarPosition_ValueChanged;
        // Moved to the end with the handler detached, so no seek to the end is issued.
        trackBarPosition.Value = trackBarPosition.Maximum;
        trackBarPosition.ValueChanged += trackBarPosition_ValueChanged;
        buttonPlayPause.Text = "Play";

        if (PlayNextVideoOnEndReached)
        {
          if (VlcControl?.MediaPlayer != null)
          {
            // The move to the next video is left to the main form's list focus change.
            MainForm?.ChangeListViewFocusedItem(true);
          }
        }
      });
    }

    /// <summary>
    /// The main panel merges bursts of position events into one pending UI update. Item panels
    /// handle every event.
    /// </summary>
    private void VlcMediaPlayer_PositionChanged(object sender, MediaPlayerPositionChangedEventArgs e)
    {
      if (_isTracking)
      {
        return;
      }
      MediaPlayer mpToUse = VlcControl?.MediaPlayer;
      if (mpToUse is null)
      {
        return;
      }

      if (ItemControl is null)
      {
        // Coalesce: if an update is already queued, don't queue another.
        // Interlocked.Exchange returns the OLD value: 0 means we're the one who set it to 1.
        if (Interlocked.Exchange(ref _positionUpdatePending, 1) == 1)
        {
          return;
        }

        RunOnUi(() =>
        {
          // Reset before reading mpToUse.Time, so a new event arriving
          // during processing schedules a fresh update with a fresh read.
          Interlocked.Exchange(ref _positionUpdatePending, 0);
          // The player is captured when the event fires, but its Time is read when the queued
          // update runs.
          UpdatePositionTrackBar(mpToUse.Time, mpToUse);
        });
      }
      else
      {
        ItemControl.AsyncExecuteOnMediaPlayer(nameof(VlcControlPanel) + "_" + nameof(VlcMediaPlayer_PositionChanged), (mp, _) => UpdatePositionTrackBar(mp.Time, mp));
      }
    }

    private void UpdatePositionTrackBar(long mpTime, MediaPlayer mpToUse)
    {
      RunOnUi(() =>
            {
              if (_isTracking)
              {
                return;
              }
              // A Maximum of 0 means the length was not known yet, so OnMediaChanged queues
              // UpdateControls to read it again. A length of -1 leaves the current display as it
              // is.
              if (trackBarPosition.Maximum == 0)
              {
                OnMediaChanged(mpToUse);
                // avoid screen clearance in case of an vlc error.
                if (mpToUse.Length == -1)
                {
                  return;
                }
              }

              // Milliseconds become whole seconds: 83999 gives 83, shown as "1:23/…".
              int position = (int)mpTime / 1000;
              // Positions outside the bar's range, such as one reported before Maximum is
              // refreshed, are ignored.
              if (position < trackBarPosition.Minimum || position > trackBarPosition.Maximum)
              {
                return;
              }
              trackBarPosition.ValueChanged -= trackBarPosition_ValueChanged;
              trackBarPosition.Value = position;
              trackBarPosition.ValueChanged += trackBarPosition_ValueChanged;
              int positionMin = position / 60;
              position -= positionMin * 60;
              labelTime.Text = $"{positionMin}:{position}/{VideoLengthString}";
            });
    }

    /// <summary>
    /// A bar value of 0 gives timeToSet 0 and returns early, so moving the bar to the very start
    /// issues no seek.
    /// </summary>
    private void trackBarPosition_ValueChanged(object sender, EventArgs e)
    {
      int timeToSet = trackBarPosition.Value * 1000;
      if (timeToSet < 1)
      {
        return;
      }
      int position = timeToSet / 1000;
      int positionMin = position / 60;
      position -= positionMin * 60;
      labelTime.Text = positionMin + ":" + position + "/" + VideoLengthString;
      _isTracking = true;
      trackBarPosition.ValueChanged -= trackBarPosition_ValueChanged;
      // PositionChanged is detached around the Time set, so the seek's own position report is not
      // fed back into the bar.
      _vlcControl?.MediaPlayer?.RunQueued(mp =>
      {
        if (mp.HasMedia())
        {
          mp.PositionChanged -= VlcMediaPlayer_PositionChanged;
          mp.Time = timeToSet;
          mp.PositionChanged += VlcMediaPlayer_PositionChanged;
        }
      });
      _isTracking = false;
      // Removing before adding leaves exactly one subscription after the detach above.
      trackBarPosition.ValueChanged -= trackBarPosition_ValueChanged;
      trackBarPosition.ValueChanged += trackBarPosition_ValueChanged;
    }

    private void trackBarPosition_MouseDown(object sender, MouseEventArgs e)
    {
      if (ItemControl is null)
      {
        MediaPlayer mpToUse = _vlcControl?.MediaPlayer;
        if (mpToUse is null)
        {
          return;
        }
        mpToUse.RunQueued(OnTrackbarPositionMouseDown);
      }
      else
      {
        ItemControl.AsyncExecuteOnMediaPlayer(nameof(VlcControlPanel) + "_" + nameof(trackBarPosition_MouseDown), (mpToUse, _) =>
        {
          OnTrackbarPositionMouseDown(mpToUse);
        });
      }
    }

    /// <summary>
    /// Position updates are stopped for the drag and the player is paused. The flag records whether
    /// to resume on mouse up.
    /// </summary>
    private void OnTrackbarPositionMouseDown(MediaPlayer mpToUse)
    {
      mpToUse.PositionChanged -= VlcMediaPlayer_PositionChanged;
      _playAfterDragPosEnd = mpToUse.IsPlaying;
      if (mpToUse.IsPlaying)
      {
        mpToUse.Pause();
      }
    }

    /// <summary>
    /// Returns early unless the drag began during playback. Otherwise it reattaches PositionChanged
    /// with remove-then-add so only one subscription remains.
    /// </summary>
    private void trackBarPosition_MouseUp(object sender, MouseEventArgs e)
    {
      MediaPlayer mpToUse = _vlcControl?.MediaPlayer;
      if (!_playAfterDragPosEnd || mpToUse is null)
      {
        return;
      }
      var allowSound = AllowSound;
      mpToUse.RunQueued(mpLocal =>
      {
        mpLocal.PositionChanged -= VlcMediaPlayer_PositionChanged;
        mpLocal.PositionChanged += VlcMediaPlayer_PositionChanged;
        if (!mpLocal.IsPlaying)
        {
          // Marks the coming Playing event to be skipped, so it does not reset the bar to zero
          // after the seek.
          _ignoreNextPlayEvent = true;
          mpLocal.Mute = !allowSound;
          mpLocal.Play();
        }
      });
    }

    /// <summary>
    /// Toggles between two modes. When saturation and contrast are both 1, the adjust filter is
    /// enabled and both are set to 2. Otherwise the filter is disabled and both are set back to 1.
    /// </summary>
    private void buttonAdjust_Click(object sender, EventArgs e)
    {
      VlcControl?.MediaPlayer?.RunQueued(mp =>
      {
        float sat = mp.AdjustFloat(VideoAdjustOption.Saturation);
        float contrast = mp.AdjustFloat(VideoAdjustOption.Contrast);
        bool isAdjusted = sat != 1 || contrast != 1;
        mp.SetAdjustFloat(VideoAdjustOption.Enable, isAdjusted ? 0 : 1);
        int newAdjust = isAdjusted ? 1 : 2;
        mp.SetAdjustFloat(VideoAdjustOption.Saturation, newAdjust);
        mp.SetAdjustFloat(VideoAdjustOption.Contrast, newAdjust);
      });
    }

    #endregion Events

    #region Methods

    /// <summary>
    /// Only disposes designer components. The view's handlers are removed in OnDispose through the
    /// Disposed event.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
    #endregion Methods

    #region Designer

    /// <summary>
    /// Builds the layout and wires the handlers. The volume bar spans 0..200 and starts at 100.
    /// </summary>
    private void InitializeComponent()
    {
      buttonPlayPause = new Button();
      trackBarPosition = new CustomTrackBar();
      labelTime = new Label();
      trackBarVolume = new TrackBar();
      labelVolume = new Label();
      buttonAdjust = new Button();
      ((ISupportInitialize)trackBarPosition).BeginInit();
      ((ISupportInitialize)trackBarVolume).BeginInit();
      SuspendLayout();
      // 
      // buttonPlayPause
      // 
      buttonPlayPause.BackColor = SystemColors.ActiveCaptionText;
      buttonPlayPause.ForeColor = SystemColors.Control;
      buttonPlayPause.Location = new Point(4, 4);
      buttonPlayPause.Margin = new Padding(4, 4, 4, 4);
      buttonPlayPause.Name = "buttonPlayPause";
      buttonPlayPause.Size = new Size(88, 26);
      buttonPlayPause.TabIndex = 0;
      buttonPlayPause.Text = "Play";
      buttonPlayPause.UseVisualStyleBackColor = false;
      buttonPlayPause.Click += buttonPlayPause_Click;
      // 
      // trackBarPosition
      // 
      trackBarPosition.AllowMouseWheel = false;
      trackBarPosition.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
      trackBarPosition.Location = new Point(98, 4);
      trackBarPosition.Margin = new Padding(4, 4, 4, 4);
      trackBarPosition.Name = "trackBarPosition";
      trackBarPosition.Size = new Size(280, 45);
      trackBarPosition.TabIndex = 1;
      trackBarPosition.ValueChanged += trackBarPosition_ValueChanged;
      trackBarPosition.MouseDown += trackBarPosition_MouseDown;
      trackBarPosition.MouseUp += trackBarPosition_MouseUp;
      // 
      // labelTime
      // 
      labelTime.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      labelTime.AutoSize = true;
      labelTime.ForeColor = SystemColors.Control;
      labelTime.Location = new Point(385, 9);
      labelTime.Margin = new Padding(4, 0, 4, 0);
      labelTime.Name = "labelTime";
      labelTime.Size = new Size(60, 15);
      labelTime.TabIndex = 2;
      labelTime.Text = "0:00 / 0:00";
      // 
      // trackBarVolume
      // 
      trackBarVolume.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      trackBarVolume.Location = new Point(483, 0);
      trackBarVolume.Margin = new Padding(4, 4, 4, 4);
      trackBarVolume.Maximum = 200;
      trackBarVolume.Name = "trackBarVolume";
      trackBarVolume.Orientation = Orientation.Vertical;
      trackBarVolume.Size = new Size(45, 54);
      trackBarVolume.TabIndex = 3;
      trackBarVolume.Value = 100;
      trackBarVolume.ValueChanged += trackBarVolume_ValueChanged;
      // 
      // labelVolume
      // 
      labelVolume.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      labelVolume.AutoSize = true;
      labelVolume.ForeColor = SystemColors.Control;
      labelVolume.Location = new Point(385, 31);
      labelVolume.Margin = new Padding(4, 0, 4, 0);
      labelVolume.Name = "labelVolume";
      labelVolume.Size = new Size(84, 15);
      labelVolume.TabIndex = 4;
      labelVolume.Text = "Volume: 100 %";
      // 
      // buttonAdjust
      // 
      buttonAdjust.BackColor = SystemColors.ActiveCaptionText;
      buttonAdjust.ForeColor = SystemColors.Control;
      buttonAdjust.Location = new Point(4, 31);
      buttonAdjust.Margin = new Padding(4, 4, 4, 4);
      buttonAdjust.Name = "buttonAdjust";
      buttonAdjust.Size = new Size(88, 26);
      buttonAdjust.TabIndex = 5;
      buttonAdjust.Text = "Adjust";
      buttonAdjust.UseVisualStyleBackColor = false;
      buttonAdjust.Click += buttonAdjust_Click;
      // 
      // VlcControlPanel
      // 
      AutoScaleDimensions = new SizeF(96F, 96F);
      AutoScaleMode = AutoScaleMode.Dpi;
      BackColor = SystemColors.ActiveCaptionText;
      Controls.Add(buttonAdjust);
      Controls.Add(labelVolume);
      Controls.Add(trackBarVolume);
      Controls.Add(labelTime);
      Controls.Add(trackBarPosition);
      Controls.Add(buttonPlayPause);
      ForeColor = SystemColors.Control;
      Margin = new Padding(4, 4, 4, 4);
      Name = "VlcControlPanel";
      Size = new Size(535, 58);
      ((ISupportInitialize)trackBarPosition).EndInit();
      ((ISupportInitialize)trackBarVolume).EndInit();
      ResumeLayout(false);
      PerformLayout();
    }

    #endregion Designer
  }
}
