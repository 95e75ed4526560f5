/*
 * Loads picture files for each control on one shared background task, turns them upright from
 * their orientation tag, and hands the finished image to the user interface thread. The static
 * ImagesToLoad map holds at most one pending file per control, and the newest request wins. While
 * focus editing is on, the mouse and paint handlers on PicBox keep a working list of regions
 * stored as fractions of the displayed image. BeginFocusEdit must run first, and EndFocusEdit
 * hands back copies. RotateImage turns the shown image in memory only.
 */
using MediaTagger.Dom;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MediaTagger.Controls
{
    public class PictureBoxExif : PictureBox
    {
    /// <summary>
    /// Set on the user interface thread only after the image has been assigned, and set to null
    /// when the control is cleared.
    /// </summary>
    public string LoadedFileName { get; private set; }

    /// <summary>
    /// The picture box that shows the image and takes the focus editing input: this control.
    /// </summary>
    public PictureBox PicBox => this;

    /// <summary>
    /// The image shown, without the EXIF correction that loading applies.
    /// </summary>
    public Image PictureImage { get => Image; set => Image = value; }

    #region Focus region editing

    /// <summary>
    /// Working copies used during editing, with coordinates as fractions from 0 to 1 of the
    /// displayed image; EndFocusEdit empties it.
    /// </summary>
    private readonly List<FocusRegion> _focusRegions = new List<FocusRegion>();

    /// <summary>
    /// Every handler hooked here returns at once unless FocusEditing is true.
    /// </summary>
    public PictureBoxExif()
    {
      PicBox.Paint += PicBox_PaintFocus;
      PicBox.MouseDown += PicBox_FocusMouseDown;
      PicBox.MouseMove += PicBox_FocusMouseMove;
      PicBox.MouseUp += PicBox_FocusMouseUp;
      // The displayed image rectangle depends on the client size, so the overlay must be redrawn
      // after a resize.
      PicBox.Resize += (_, _) => { if (FocusEditing) PicBox.Invalidate(); };
    }

    #region EXIF fixing AdHoc

    public const int EXIF_ORIENTATION_ID = 0x0112; //274

    /// <summary>
    /// Rotates or flips the image according to its EXIF orientation tag and removes the tag afterwards.
    /// </summary>
    /// <param name="image"></param>
    /// <returns></returns>
    internal static Image CorrectExifOrientation(Image image)
    {
      try
      {
        // Checking the id list first avoids GetPropertyItem throwing on images that have no
        // orientation tag.
        if (image.PropertyIdList.Contains(EXIF_ORIENTATION_ID))
        {
          var propertyValue = image.GetPropertyItem(EXIF_ORIENTATION_ID).Value[0];
          // Indexed by orientation code minus one, so codes 1 to 8 map to entries 0 to 7.
          RotateFlipType[] orientation =
          {
            RotateFlipType.RotateNoneFlipNone,
            RotateFlipType.RotateNoneFlipX,
            RotateFlipType.Rotate180FlipNone,
            RotateFlipType.Rotate180FlipX,
            RotateFlipType.Rotate90FlipX,
            RotateFlipType.Rotate90FlipNone,
            RotateFlipType.Rotate270FlipX,
            RotateFlipType.Rotate270FlipNone
          };

          // Example: code 6 picks orientation[5], Rotate90FlipNone. Codes 1, 0 or above 8 give no
          // change.
          var rotateFlipType = propertyValue >= 2 && propertyValue <= 8 ? orientation[propertyValue - 1] : RotateFlipType.RotateNoneFlipNone;

          // The tag is removed only when a transform was applied, so an image with code 1 keeps
          // its tag.
          if (rotateFlipType != RotateFlipType.RotateNoneFlipNone)
          {
            image.RotateFlip(rotateFlipType);
            // Remove Orientation Tag (if flip is applied)
            image.RemovePropertyItem(EXIF_ORIENTATION_ID);
          }
        }
      }
      catch (InvalidOperationException)
      {
        // Unable to extract image Exif Data. Image is likely unsupported format. Return raw image.
      }

      // The same instance is returned, changed in place.
      return image;
    }

    #endregion


        public void SetImageLocation(System.IO.FileInfo fi)
        {
            // A null or missing file becomes a null name, which takes the clearing branch.
            var fileName = (fi == null || !fi.Exists) ? null : fi.FullName;
            if (!string.IsNullOrEmpty(fileName))
            {
                // The indexer overwrites any earlier pending file for this control, so only the
                // latest request is loaded.
                ImagesToLoad[this] = fileName;

                StartLoadImagesTaskIfNeeded();
            }
            else
            {
                LoadedFileName = null;
                PictureImage = null;
                // Drops a pending request so a queued load does not refill a control that was just
                // cleared.
                ImagesToLoad.TryRemove(this, out var _);
            }
        }

    private static readonly object _lockForLoadImages = new object();
        private static Task _loadPicturesTask;
        private static readonly ConcurrentDictionary<PictureBoxExif, string> ImagesToLoad = new ConcurrentDictionary<PictureBoxExif, string>();
        /// <summary>
        /// The lock makes the check-and-start atomic, so at most one loader task runs at a time.
        /// </summary>
        private static void StartLoadImagesTaskIfNeeded()
        {
            lock (_lockForLoadImages)
            {
                if (_loadPicturesTask == null || _loadPicturesTask.IsCompleted)
                {
                    _loadPicturesTask = Task.Run(() =>
                    {
                        // Processed requests are collected and removed after the pass, each only
                        // while it is still the control's latest, so a newer one waits for the next
                        // pass. ConcurrentDictionary enumeration tolerates changes made while it runs.
                        var pictureBoxesLoaded = new List<KeyValuePair<PictureBoxExif, string>>();
                        foreach (var imageToLoad in ImagesToLoad)
                        {
                            try
                            {
                                // A control without a parent is skipped, but it is still removed
                                // below, so its request is dropped.
                                if (imageToLoad.Key.Parent != null && !string.IsNullOrEmpty(imageToLoad.Value))
                                {
                                    imageToLoad.Key.SetImageLocationInternal(imageToLoad.Value);
                                }
                            }
                            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException
                                                       || e is OutOfMemoryException || e is ArgumentException
                                                       || e is ObjectDisposedException || e is InvalidOperationException)
                            {
                                AppLog.Warn($"Image '{imageToLoad.Value}' could not be loaded", e);
                            }
                            // Added whether the load worked, failed or was skipped, so failed
                            // files are not retried.
                            pictureBoxesLoaded.Add(imageToLoad);
                        }

                        foreach(var loaded in pictureBoxesLoaded)
                        {
                            ((ICollection<KeyValuePair<PictureBoxExif, string>>)ImagesToLoad).Remove(loaded);
                        }
                    });

                    // Entries queued during the pass start a new pass. The finished task now
                    // reports IsCompleted, so the check inside the lock passes.
                    _loadPicturesTask.ContinueWith((task) =>
                    {
                        if (!ImagesToLoad.IsEmpty)
                        {
                            StartLoadImagesTaskIfNeeded();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Reads the image file on the calling thread and assigns the result on the user interface thread.
        /// </summary>
        /// <param name="fileName"></param>
        private void SetImageLocationInternal(string fileName)
        {
      // GIF files are given to ImageLocation directly, with no byte read and no orientation
      // correction.
      if (System.IO.Path.GetExtension(fileName).Equals(".gif", StringComparison.OrdinalIgnoreCase))
      {
        RunOnUi(() =>
        {
          if (!IsStillRequested(fileName)) { return; }
          ImageLocation = fileName;
          LoadedFileName = fileName;
        });
      }
      else
      {
        var fileBytes = System.IO.File.ReadAllBytes(fileName);
        // The stream is left open because Image.FromStream needs its stream for the lifetime of
        // the image.
        var ms = new System.IO.MemoryStream(fileBytes);
        // Decoding and orientation correction run on the loader thread; only the assignment goes
        // to the user interface thread.
        var img = CorrectExifOrientation(Image.FromStream(ms));

        RunOnUi(() =>
        {
          if (!IsStillRequested(fileName)) { img.Dispose(); return; }
          SetImage(img);
          LoadedFileName = fileName;
        });
      }
        }

        /// <summary>
        /// False once the control was cleared or asked for another file while this one loaded.
        /// </summary>
        private bool IsStillRequested(string fileName) => ImagesToLoad.TryGetValue(this, out var pending) && pending == fileName;

        /// <summary>
        /// Does nothing once the control is disposed. Invoke blocks the loader thread until the
        /// action has run.
        /// </summary>
        private void RunOnUi(Action action)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(action);
            }
            else
            {
                action();
            }
        }

    private void SetImage(Image img)
    {
      PictureImage = img;
    }

    #endregion

    #region Focus region editing overlay

    /// <summary>
    /// True while focus areas are being edited.
    /// </summary>
    public bool FocusEditing { get; private set; }

    /// <summary>
    /// The rectangle being dragged, or null when no left drag is active. Its width and height go
    /// negative when dragging up or left.
    /// </summary>
    private FocusRegion _dragRegion;
    private PointF _dragStart;

    /// <summary>
    /// Enters focus-area editing: displays clones of the supplied regions and records
    /// new drags until EndFocusEdit is called.
    /// </summary>
    public void BeginFocusEdit(IEnumerable<FocusRegion> existing)
    {
      // The list is filled with Clone results, so editing works on its own objects and not on the
      // caller's.
      _focusRegions.Clear();
      _focusRegions.AddRange(existing.Select(r => r.Clone()));
      FocusEditing = true;
      PicBox.Cursor = Cursors.Cross;
      PicBox.Invalidate();
    }

    /// <summary>
    /// Leaves focus-area editing and returns clones of the edited regions; an empty list
    /// means the normal default focus computation applies.
    /// </summary>
    public List<FocusRegion> EndFocusEdit()
    {
      FocusEditing = false;
      _dragRegion = null;
      PicBox.Cursor = Cursors.Default;
      PicBox.Invalidate();
      // Copied before the list is cleared, so the caller gets objects the control no longer uses.
      var result = _focusRegions.Select(r => r.Clone()).ToList();
      _focusRegions.Clear();
      return result;
    }

    /// <summary>
    /// The image area inside the picture box, accounting for SizeMode.Zoom letterboxing.
    /// </summary>
    private RectangleF DisplayedImageRect()
    {
      var img = PicBox.Image;
      if (img == null || img.Width == 0 || img.Height == 0)
      {
        return RectangleF.Empty;
      }

      // Example: a 400x300 client and an 800x400 image give scale min(0.5, 0.75) = 0.5, size
      // 400x200, and the rectangle (0, 50, 400, 200).
      float scale = Math.Min(PicBox.ClientSize.Width / (float)img.Width, PicBox.ClientSize.Height / (float)img.Height);
      float w = img.Width * scale, h = img.Height * scale;
      return new RectangleF((PicBox.ClientSize.Width - w) / 2f, (PicBox.ClientSize.Height - h) / 2f, w, h);
    }

    private static RectangleF ToScreen(FocusRegion r, RectangleF img)
    {
      // Example: with the rectangle (0, 50, 400, 200), a region of X 0.25, Y 0.5, W 0.5, H 0.25
      // maps to (100, 150, 200, 50).
      return new RectangleF(img.X + (float)r.X * img.Width, img.Y + (float)r.Y * img.Height, (float)r.W * img.Width, (float)r.H * img.Height);
    }

    private static PointF ToFraction(Point p, RectangleF img)
    {
      // Clamping keeps drags that leave the image on its edge. Example: point (500, 20) with the
      // rectangle (0, 50, 400, 200) gives 1.25 and -0.15, clamped to (1, 0).
      return new PointF(Math.Clamp((p.X - img.X) / img.Width, 0f, 1f), Math.Clamp((p.Y - img.Y) / img.Height, 0f, 1f));
    }

    private void PicBox_FocusMouseDown(object sender, MouseEventArgs e)
    {
      if (!FocusEditing) { return; }
      var img = DisplayedImageRect();
      // A left press must land on the image to start a drag, and a right press must land there to
      // remove anything.
      if (img.IsEmpty || !img.Contains(e.Location)) { return; }

      if (e.Button == MouseButtons.Left)
      {
        _dragStart = ToFraction(e.Location, img);
        _dragRegion = new FocusRegion(_dragStart.X, _dragStart.Y, 0, 0);
      }
      else if (e.Button == MouseButtons.Right)
      {
        // Searching from the end hits the region painted last, which is on top. The break removes
        // only one region per click.
        for (int i = _focusRegions.Count - 1; i >= 0; i--)
        {
          if (ToScreen(_focusRegions[i], img).Contains(e.Location))
          {
            _focusRegions.RemoveAt(i);
            PicBox.Invalidate();
            break;
          }
        }
      }
    }

    private void PicBox_FocusMouseMove(object sender, MouseEventArgs e)
    {
      if (!FocusEditing || _dragRegion == null) { return; }
      var img = DisplayedImageRect();
      if (img.IsEmpty) { return; }

      var cur = ToFraction(e.Location, img);
      // The start point stays the anchor; only the size follows the pointer, and it may be
      // negative.
      _dragRegion = new FocusRegion(_dragStart.X, _dragStart.Y, cur.X - _dragStart.X, cur.Y - _dragStart.Y);
      PicBox.Invalidate();
    }

    private void PicBox_FocusMouseUp(object sender, MouseEventArgs e)
    {
      if (!FocusEditing || _dragRegion == null) { return; }
      var finished = _dragRegion;
      _dragRegion = null;
      // The region is kept only if Normalize returns true; otherwise the drag is discarded.
      if (finished.Normalize())
      {
        _focusRegions.Add(finished);
      }
      PicBox.Invalidate();
    }

    private void PicBox_PaintFocus(object sender, PaintEventArgs e)
    {
      if (!FocusEditing) { return; }
      var img = DisplayedImageRect();
      if (img.IsEmpty) { return; }

      var g = e.Graphics;
      g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

      // The drawing objects are created on each paint and disposed when it ends.
      using var numberFont = new Font(Font.FontFamily, 14, FontStyle.Bold);
      using var fillBrush = new SolidBrush(Color.FromArgb(60, 255, 200, 0));
      using var borderPen = new Pen(Color.FromArgb(230, 255, 200, 0), 2f);
      using var numberBg = new SolidBrush(Color.FromArgb(220, 255, 200, 0));

      for (int i = 0; i < _focusRegions.Count; i++)
      {
        var r = ToScreen(_focusRegions[i], img);
        g.FillRectangle(fillBrush, r);
        g.DrawRectangle(borderPen, r.X, r.Y, r.Width, r.Height);
        // Numbers are one-based in list order, so removing a region renumbers every region after
        // it.
        string number = (i + 1).ToString();
        var sz = g.MeasureString(number, numberFont);
        g.FillRectangle(numberBg, r.X, r.Y, sz.Width, sz.Height);
        g.DrawString(number, numberFont, Brushes.Black, r.X, r.Y);
      }

      if (_dragRegion != null)
      {
        // A clone is normalized so that the live _dragRegion keeps its signed size and anchor for
        // the next mouse move.
        var norm = _dragRegion.Clone();
        norm.Normalize();
        var r = ToScreen(norm, img);
        using var pen = new Pen(Color.White, 2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
      }

      var hint = "Drag: add focus area   Right click on an area: remove   Enter: save   Esc: cancel";
      var hintSize = g.MeasureString(hint, Font);
      // The black box is padded by 4 pixels on each side of the text drawn at (12, 10).
      g.FillRectangle(Brushes.Black, 8f, 8f, hintSize.Width + 8f, hintSize.Height + 4f);
      g.DrawString(hint, Font, Brushes.White, 12f, 10f);
    }

    #endregion

    /// <summary>
    /// Purely visual rotation (90° steps, lossless); does not touch the file on disk.
    /// </summary>
    /// <param name="quarterTurns">1 = 90° clockwise, -1 = 90° counter clockwise</param>
    public void RotateImage(int quarterTurns)
    {
      var img = PictureImage;
      // Folds any count into 0 to 3. Example: -1 gives ((-1 % 4) + 4) % 4 = 3, which is 270
      // degrees; 5 gives 1.
      int turns = ((quarterTurns % 4) + 4) % 4;
      if (img == null || turns == 0) { return; }

      var flip = turns switch
      {
        1 => RotateFlipType.Rotate90FlipNone,
        2 => RotateFlipType.Rotate180FlipNone,
        _ => RotateFlipType.Rotate270FlipNone
      };
      // Rotates in memory and repaints; the file is not written. A copy is turned, because
      // Mono's libgdiplus corrupts its heap when an image that has been painted is turned in place.
      var rotated = new Bitmap(img);
      rotated.RotateFlip(flip);
      PictureImage = rotated;
      img.Dispose();
      PicBox.Invalidate();
    }

  }
}
