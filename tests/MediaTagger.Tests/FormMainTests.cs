/*
 * Builds a fresh temporary folder with three small pictures and a video file, plus settings that
 * point the form at it, before every test. Each test then starts a real FormMain, drives it
 * through its controls or members, and pumps the message loop so timers and queued work can run
 * before asserting. Results are checked on screen and read back from disk, through the settings
 * file or a new TaggingService. TearDown closes every started form, pumps once more, and deletes
 * the folder.
 */
using System.Drawing.Imaging;
using System.Reflection;
using MediaTagger.Controls;
using MediaTagger.Dom;
using MediaTagger.Services;

namespace MediaTagger.Tests;

/// <summary>Each job through FormMain as Program starts it, on a folder of small pictures and a video.</summary>
[Apartment(ApartmentState.STA)]
public class FormMainTests
{
    /// <summary>
    /// The test's own temporary root folder; empty until SetUp runs.
    /// </summary>
    private string _root = "";
    private DirectoryInfo _pics = null!;
    /// <summary>
    /// Every form Start opened, so TearDown can close it even when a test fails halfway.
    /// </summary>
    private readonly List<FormMain> _forms = new();

    [SetUp]
    public void CreateFolder()
    {
        // The "N" format gives 32 hex digits with no dashes, so each test gets a new, unshared
        // folder.
        _root = Path.Combine(Path.GetTempPath(), "mt_form_" + Guid.NewGuid().ToString("N"));
        _pics = Directory.CreateDirectory(Path.Combine(_root, "pics"));
        // a.jpg is the only large picture; the rotation test expects its 1600×1200 to turn into
        // 1200×1600.
        WriteImage("a.jpg", 1600, 1200, ImageFormat.Jpeg);
        WriteImage("b.png", 20, 20, ImageFormat.Png);
        WriteImage("c.jpg", 30, 20, ImageFormat.Jpeg);
        // These are only zero bytes; the test that has to play the video rewrites the file with
        // WriteVideo first.
        File.WriteAllBytes(Path.Combine(_pics.FullName, "v.mp4"), new byte[64]);
        // The working directory is set to the test root before any settings are saved; TearDown
        // moves it away again.
        Environment.CurrentDirectory = _root;
        // Saves the baseline settings unchanged.
        WriteSettings(_ => { });
    }

    [TearDown]
    public void Close()
    {
        foreach (var form in _forms)
            form.Close();
        _forms.Clear();
        // Lets the close messages and queued work run before the files go away.
        Pump(200);
        // Windows does not delete a folder that is still the process's current directory.
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Fills the left half red, so the picture is not one plain colour.
    /// </summary>
    private void WriteImage(string name, int width, int height, ImageFormat format)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap))
            g.FillRectangle(Brushes.Red, 0, 0, width / 2, height);
        bitmap.Save(Path.Combine(_pics.FullName, name), format);
    }

    /// <summary>A playable video: YUV4MPEG frames, which LibVLC reads whatever the name, 5 a second.</summary>
    private void WriteVideo(string name, int frames)
    {
        using var file = File.Create(Path.Combine(_pics.FullName, name));
        // A YUV4MPEG2 header: 32×32 pixels, 5 frames per 1 second, progressive, square pixels,
        // 4:2:0 chroma.
        var header = System.Text.Encoding.ASCII.GetBytes("YUV4MPEG2 W32 H32 F5:1 Ip A1:1 C420jpeg\n");
        file.Write(header, 0, header.Length);
        for (var frame = 0; frame < frames; frame++)
        {
            // Each frame begins with the 6-byte "FRAME\n" marker.
            file.Write(System.Text.Encoding.ASCII.GetBytes("FRAME\n"), 0, 6);
            // A 4:2:0 frame is 32×32 luma bytes plus two 16×16 chroma planes: 1024 + 512 = 1536.
            // The byte cast wraps, so frame 99 gives 495 → 239, and the frames still differ.
            file.Write(Enumerable.Repeat((byte)(frame * 5), 32 * 32 * 3 / 2).ToArray(), 0, 32 * 32 * 3 / 2);
        }
    }

    /// <summary>
    /// Writes the baseline settings after letting the test change them.
    /// </summary>
    private void WriteSettings(Action<Settings> change)
    {
        // Files are sorted by name and ascending, so the list starts as a, b, c, v. Deleting asks
        // for no confirmation, and Stars is the only tag.
        var settings = new Settings
        {
            LastPath = _root,
            LastDirectory = "pics",
            OrderType = nameof(OrderFilesBy.Name),
            SortAscending = true,
            ConfirmDelete = false,
            Tags = [new TagDef { Name = "Stars", Type = TagType.Stars }],
        };
        change(settings);
        settings.SaveSettingsToFile();
    }

    /// <summary>
    /// Runs DoEvents every 10 ms until the time is up, and always at least once.
    /// </summary>
    private static void Pump(int milliseconds = 100)
    {
        var end = DateTime.Now.AddMilliseconds(milliseconds);
        do
        {
            Application.DoEvents();
            Thread.Sleep(10);
        } while (DateTime.Now < end);
    }

    /// <summary>Pumps until the condition holds or five seconds pass: a player's queue may wait on the busy check.</summary>
    private static void PumpUntil(Func<bool> condition)
    {
        // At most 50 rounds of Pump(100), about five seconds. It does not fail on its own, so
        // callers assert afterwards.
        for (var wait = 0; wait < 50 && !condition(); wait++)
            Pump();
    }

    /// <summary>
    /// Shows the form and pumps 300 ms, so the work started on showing can run before the test
    /// looks.
    /// </summary>
    private FormMain Start()
    {
        var form = new FormMain();
        _forms.Add(form);
        form.Show();
        Pump(300);
        return form;
    }

    /// <summary>
    /// Reloads the file on every read, so assertions see what the form saved, not what it holds in
    /// memory.
    /// </summary>
    private static Settings Saved => Settings.LoadSettingsFromFile();

    private static string[] Names(FormMain form) => form.listViewFiles.Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();

    /// <summary>
    /// Gives −1 when the name is not in the list.
    /// </summary>
    private int IndexOf(FormMain form, string name) => Array.IndexOf(Names(form), name);

    /// <summary>
    /// Reads a non-public instance field declared on the runtime type. A missing field ends in a
    /// NullReferenceException.
    /// </summary>
    private static T Private<T>(object owner, string field) =>
        (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    [Test]
    public void FolderTreeAndLastPathComeBackAtTheNextStart()
    {
        // With no last directory, the test picks the folder itself and the next start has to
        // remember it.
        WriteSettings(s => s.LastDirectory = null);
        var form = Start();
        Assert.That(form.comboBoxPath.Text, Is.EqualTo(_root));
        form.treeViewDirs.SelectedNode = form.treeViewDirs.Nodes.Cast<TreeNode>().Single(node => node.Text == "pics");
        // Four files: three pictures and the video.
        Assert.That(form.FileCount, Is.EqualTo(4));
        form.Close();

        var again = Start();
        Assert.That(again.treeViewDirs.SelectedNode?.Text, Is.EqualTo("pics"));
        Assert.That(again.FileCount, Is.EqualTo(4));
    }

    [Test]
    public void GridShowsTheFilesInTheChosenOrderAndThumbnailSize()
    {
        var form = Start();
        Assert.That(Names(form), Is.EqualTo(new[] { "a.jpg", "b.png", "c.jpg", "v.mp4" }));
        Assert.That(form.panelMulti.HasItems, Is.True);
        // Descending by name puts v.mp4 first; the change is saved at once.
        form.checkBoxAscending.Checked = false;
        Assert.That(Names(form)[0], Is.EqualTo("v.mp4"));
        Assert.That(Saved.SortAscending, Is.False);

        // b.png gets a write time one day ahead. With descending order still on, sorting by
        // LastWrite puts it first.
        File.SetLastWriteTime(Path.Combine(_pics.FullName, "b.png"), DateTime.Now.AddDays(1));
        form.comboBoxOrder.SelectedItem = nameof(OrderFilesBy.LastWrite);
        Assert.That(Names(form)[0], Is.EqualTo("b.png"));

        var before = form.panelMulti.ImageControlsPool!.ControlSize;
        // Jumps to the opposite end of the track bar, so the thumbnail size surely changes.
        form.trackBarZoom.Value = form.trackBarZoom.Value == form.trackBarZoom.Minimum ? form.trackBarZoom.Maximum : form.trackBarZoom.Minimum;
        Pump(600);
        Assert.That(form.panelMulti.ImageControlsPool!.ControlSize, Is.Not.EqualTo(before));
    }

    [Test]
    public void ContextMenuZoomInStopsAtTheLargestThumbnails()
    {
        var form = Start();
        // One step above the minimum: the first Zoom in reaches the minimum, and the second must
        // leave it there.
        form.trackBarZoom.Value = form.trackBarZoom.Minimum + 1;
        form.contextMenuTag.Show(form, new Point(20, 20));
        Pump();
        var zoomIn = form.contextMenuTag.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Zoom in");
        zoomIn.PerformClick();
        zoomIn.PerformClick();
        form.contextMenuTag.Close();
        Assert.That(form.trackBarZoom.Value, Is.EqualTo(form.trackBarZoom.Minimum));
    }

    [Test]
    public void PictureShowsTheFileAskedForWhileItsLastLoadWasHandedOver()
    {
        var host = Start();
        // AutoSize makes the box resize while an image is assigned, which raises SizeChanged
        // mid-load.
        var box = new PictureBoxExif { SizeMode = PictureBoxSizeMode.AutoSize };
        host.Controls.Add(box);
        var b = _pics.GetFiles("b.png")[0];
        var c = _pics.GetFiles("c.jpg")[0];
        // Asked for once, while b's image is being assigned, after the loader took b.
        EventHandler askForC = null!;
        // The handler removes itself first, so c is asked for exactly once.
        askForC = (_, _) => { box.SizeChanged -= askForC; box.SetImageLocation(c); };
        box.SizeChanged += askForC;
        box.SetImageLocation(b);
        Pump(1000);
        Assert.That(box.LoadedFileName, Is.EqualTo(c.FullName));
    }

    [Test]
    public void GridVideoPausesWhileTheSingleViewIsOpenAndPlaysOn()
    {
        // 100 frames at 5 a second last 20 seconds, long enough to keep playing throughout the
        // test.
        WriteVideo("v.mp4", 100);
        var form = Start();
        var tile = form.panelMulti.Controls.OfType<PictureItemControl>().Single(item => item.FileName == "v.mp4");
        PumpUntil(() => tile.IsPlayingVideo);
        Assert.That(tile.IsPlayingVideo, Is.True, "the grid did not play the video");
        // Index 0 is a.jpg, a picture, yet the grid's video must still pause while the single view
        // is open.
        form.OpenSingle(0);
        PumpUntil(() => !tile.IsPlayingVideo);
        Assert.That(tile.IsPausedVideo, Is.True);
        var time = tile.MediaPlayer!.Time;
        form.ShowMulti();
        PumpUntil(() => tile.IsPlayingVideo);
        // Half a second of playing must move the player's time past the value taken while paused.
        Pump(500);
        Assert.That(tile.MediaPlayer!.Time, Is.GreaterThan(time));
        // Closing stops the player, which must be done before the test domain is unloaded.
        form.Close();
        PumpUntil(() => !tile.IsPlayingVideo && !tile.IsPausedVideo);
    }

    [Test]
    public void SingleViewOpensZoomsAndMovesOn()
    {
        var form = Start();
        // Opens a.jpg, which at 1600×1200 ends up wider than the panel when zoomed.
        form.OpenSingle(0);
        Pump();
        Assert.That(form.IsMultiView, Is.False);
        Assert.That(form.pictureBoxMain.Visible, Is.True);
        Assert.That(form.pictureBoxMain.PictureImage, Is.Not.Null);
        form.ZoomSingleView(true);
        Assert.That(form.pictureBoxMain.Dock, Is.EqualTo(DockStyle.None));
        Assert.That(form.pictureBoxMain.Width, Is.GreaterThan(form.panelSingle.ClientSize.Width));
        // Moving to the next file, b.png, must put the zoomed picture back to filling the panel.
        form.Navigate(true);
        Assert.That(form.SelectedFiles.Single().Name, Is.EqualTo("b.png"));
        Assert.That(form.pictureBoxMain.Dock, Is.EqualTo(DockStyle.Fill));
        form.ShowMulti();
        Assert.That(form.IsMultiView, Is.True);
    }

    [Test]
    public void RotationIsWrittenBackToTheFile()
    {
        var form = Start();
        form.OpenSingle(0);
        Pump();
        Assert.That(form.CanRotate, Is.True);
        form.Rotate(1);
        Assert.That(form.pictureBoxMain.PictureImage.Size, Is.EqualTo(new Size(1200, 1600)));
        form.ShowMulti();
        // Checked only after leaving the single view. In EXIF, 6 is the orientation of a picture
        // to be shown turned 90° clockwise.
        Assert.That(JpegExifOrientation.Read(File.ReadAllBytes(Path.Combine(_pics.FullName, "a.jpg"))), Is.EqualTo(6));
    }

    [Test]
    public void TagPanelSetsTheTagOfTheSelectionAndSavesIt()
    {
        // The test expects the definition written here to appear after the settings' Stars tag in
        // the panel.
        File.WriteAllText(Path.Combine(_root, Settings.TagDefFileName), "[{\"Name\":\"Place\",\"Type\":1}]");
        var form = Start();
        var a = _pics.GetFiles("a.jpg")[0];
        form.panelMulti.SetSelection([], a);
        var key = new Message();
        // The Space key goes through the grid's key preview, after which the tag panel shows rows
        // for a.jpg.
        form.panelMulti.DoProcessKeyPreview(ref key, Keys.Space);
        var labels = form.panelTags.Controls.OfType<Label>().Select(label => label.Text).ToList();
        Assert.That(labels, Is.EqualTo(new[] { "Stars", "Place" }));
        // The first combo box is the Stars list; picking "3" saves straight away.
        form.panelTags.Controls.OfType<ComboBox>().First().SelectedItem = "3";

        // A new service reading from disk proves the value was saved and is not only held in
        // memory.
        var reread = new TaggingService(Saved);
        reread.LoadTaggings(_pics.FullName);
        Assert.That(reread.GetMergedTaggings([a]).First(value => value.Name == "Stars").Value, Is.EqualTo("3"));
    }

    [Test]
    public void TagDefinitionAddedInTheEditorIsSavedAndFilterable()
    {
        var form = Start();
        form.tabControlLeft.SelectedTab = form.tabPageTagDefs;
        Pump();
        // Clicks the editor's private add button, reached through reflection.
        Private<Button>(form.tagDefinitionEditor, "_buttonAdd").PerformClick();
        Assert.That(Saved.Tags.Select(tag => tag.Name), Is.EqualTo(new[] { "Stars", "New tag" }));
        Assert.That(form.treeViewFilter.Nodes.Cast<TreeNode>().Select(node => node.Text), Does.Contain("New tag"));
    }

    [Test]
    public void FilterByMediaTypeHidesVideos()
    {
        var form = Start();
        var video = form.treeViewFilter.Nodes.Cast<TreeNode>().Single(node => node.Text == "Type").Nodes.Cast<TreeNode>().Single(node => node.Text == "Video");
        video.Checked = false;
        // Waits one GUI delay timer interval plus 300 ms for the filter to apply.
        Pump(FormMain.INTERVAL_FOR_GUI_DELAY_TIMERS + 300);
        Assert.That(Names(form), Is.EqualTo(new[] { "a.jpg", "b.png", "c.jpg" }));
    }

    [Test]
    public void ContextMenuDeletesTheSelectedFile()
    {
        var form = Start();
        // ConfirmDelete is off, so deleting shows no dialog, and the selection moves on to the
        // next file, c.jpg.
        form.OpenSingle(IndexOf(form, "b.png"));
        Pump();
        form.contextMenuTag.Show(form, new Point(20, 20));
        Pump();
        form.contextMenuTag.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Delete file").PerformClick();
        form.contextMenuTag.Close();
        Pump();
        Assert.That(File.Exists(Path.Combine(_pics.FullName, "b.png")), Is.False);
        Assert.That(Names(form), Is.EqualTo(new[] { "a.jpg", "c.jpg", "v.mp4" }));
        Assert.That(form.SelectedFiles.Single().Name, Is.EqualTo("c.jpg"));
    }

    [Test]
    public void FullScreenHidesTheSidePanelsAndComesBack()
    {
        var form = Start();
        form.ToggleFullScreen();
        Assert.That(form.IsFullScreen, Is.True);
        Assert.That(form.FormBorderStyle, Is.EqualTo(FormBorderStyle.None));
        Assert.That(form.splitMain.Panel1Collapsed, Is.True);
        form.ToggleFullScreen();
        Assert.That(form.IsFullScreen, Is.False);
        Assert.That(form.FormBorderStyle, Is.Not.EqualTo(FormBorderStyle.None));
        Assert.That(form.splitMain.Panel1Collapsed, Is.False);
    }

    [Test]
    public void SlideShowStepsThroughTheChosenNumberOfPicturesAndStops()
    {
        // Two pictures a group in name order, with no transition: a and b first, then c.
        WriteSettings(s => { s.SlideShowImageCount = 2; s.ShuffleShow = false; s.SlideShowTransition = SlideTransition.None; });
        var form = Start();
        form.ToggleSlideShow();
        Pump();
        Assert.That(form.IsSlideShowActive, Is.True);
        Assert.That(form.panelShow.Visible, Is.True);
        Assert.That(form.panelShow.Controls.OfType<FocusShowPlayer>().Count(), Is.EqualTo(2));
        // Shortens the interval to 0.05 s, so the 300 ms pump covers the step to the next group.
        Private<SlideShowService>(form, "_slideShow").IntervalSeconds = 0.05;
        Pump(300);
        Assert.That(form.labelHeader.Text, Is.EqualTo("c.jpg"), "the show did not move on to the next group");
        form.ToggleSlideShow();
        Assert.That(form.IsSlideShowActive, Is.False);
        Assert.That(form.panelShow.Visible, Is.False);
        // Back in the grid, the header shows the folder and its file count again.
        Assert.That(form.labelHeader.Text, Is.EqualTo("pics (4)"));
    }

    [Test]
    public void FocusAreasAreEditedPreviewedAndCleared()
    {
        var settings = Saved;
        var stored = new TaggingService(settings);
        stored.LoadTaggings(_pics.FullName);
        // Stores one focus region for a.jpg on disk before the form starts.
        stored.Taggings.SetFocus(_pics.GetFiles("a.jpg")[0], [new FocusRegion(0.1, 0.1, 0.5, 0.5)]);
        stored.Taggings.IsChanged = true;
        stored.SaveTaggings(_pics.FullName);

        var form = Start();
        form.OpenSingle(0);
        Pump();
        Assert.That(form.FocusCount, Is.EqualTo(1));
        form.ToggleFocusEdit();
        Assert.That(form.IsFocusEditing, Is.True);
        form.ToggleFocusEdit();
        Assert.That(form.IsFocusEditing, Is.False);
        Assert.That(form.FocusCount, Is.EqualTo(1));

        // Preview shows one player for the single focus region.
        form.TogglePreview();
        Assert.That(form.IsPreviewing, Is.True);
        Assert.That(form.panelShow.Controls.OfType<FocusShowPlayer>().Count(), Is.EqualTo(1));
        form.TogglePreview();
        Assert.That(form.panelShow.Visible, Is.False);

        form.ClearFocus();
        var reread = new TaggingService(settings);
        reread.LoadTaggings(_pics.FullName);
        Assert.That(reread.Taggings.GetFocus(_pics.GetFiles("a.jpg")[0]), Is.Empty);
    }

    /// <summary>
    /// Here v.mp4 holds only zero bytes. The test checks only that the single view hands the file
    /// to LibVLC, not that it plays.
    /// </summary>
    [Test]
    public void VideoOpensInTheSingleViewThroughLibVlc()
    {
        var form = Start();
        Assert.That(FormMain.LibVlc, Is.Not.Null, "LibVLC did not start");
        form.OpenSingle(IndexOf(form, "v.mp4"));
        Pump(1000);
        Assert.That(form.videoBoxMain.Visible, Is.True);
        Assert.That(form.pictureBoxMain.Visible, Is.False);
        Assert.That(form.videoBoxMain.MediaPlayer!.Media?.Mrl, Does.EndWith("v.mp4"));
    }

    [Test]
    public void SkinFollowsTheDarkSetting()
    {
        var form = Start();
        // The baseline settings start dark; unchecking must turn the skin light and save it.
        Assert.That(form.BackColor, Is.EqualTo(Color.Black));
        form.checkBoxDark.Checked = false;
        Assert.That(form.BackColor, Is.EqualTo(Color.White));
        Assert.That(form.treeViewDirs.ForeColor, Is.EqualTo(Color.Black));
        Assert.That(Saved.DarkMode, Is.False);
    }
}
