/*
 * Animates a view across one image along chosen regions. Play decodes the file on a worker and
 * posts it to the UI thread, where Begin builds a FocusCamera and starts a 15 ms timer. Every
 * frame goes through SlideTransitionState, which can overlay a transition from the frame shown
 * before. A CancellationTokenSource per request makes sure only the latest Play takes effect. The
 * timer and the painting share one stopwatch: the tick repaints and stops the animation at its
 * end, raising Finished at most once per image.
 */
using MediaTagger.Dom;
using MediaTagger.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MediaTagger.Controls
{
    /// <summary>
    /// Animates an image from one chosen spot to another with pans and zooms; the timed mode of
    /// the focus slideshow.
    /// </summary>
    public class FocusShowPlayer : Control
    {
        /// <summary>Longest side an image is decoded at; above common screen resolutions, so the
        /// quality of the zoom is kept while the memory used stays bounded. Smaller images stay at
        /// their original size.</summary>
        internal const int DefaultMaxImageSide = 3200;

        /// <summary>
        /// A Windows Forms timer, so its ticks run on the UI thread together with painting.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 15 };
        /// <summary>
        /// Restarted by Begin, so the transition and the camera both count from 0 for each image.
        /// </summary>
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly SlideTransitionState _transition = new SlideTransitionState();
        private Image? _image;
        private FocusCamera? _camera;

        /// <summary>Cancels the loading of the image requested last when another image is requested
        /// or the player is cleared.</summary>
        private System.Threading.CancellationTokenSource? _cts;
        /// <summary>
        /// Reset by Begin and set on the first end-of-animation tick, so Finished fires at most
        /// once per image.
        /// </summary>
        private bool _finishedRaised;

        /// <summary>Raised once after the current image has been shown its whole time, on the ui thread.
        /// Raised only when the animation ended normally, never when it is replaced or cleared.</summary>
        public event EventHandler? Finished;

        public FocusShowPlayer()
        {
            // Double buffering with all painting in OnPaint avoids flicker; ResizeRedraw repaints
            // on resize, so the view follows the new aspect.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.Black;
            TabStop = false;
            _timer.Tick += (_, _) =>
            {
                // Repaints before checking for the end, so the final frame is still drawn on the
                // tick that stops the timer.
                Invalidate();
                double t = _clock.Elapsed.TotalSeconds;
                // While the transition's Update returns true, the end of the animation is not
                // checked.
                if (_transition.Update(t))
                    return;
                // The moves and zooms of the whole image are over: the animation is done.
                if (_camera == null || _camera.IsStatic || t >= _camera.TotalSeconds)
                {
                    // The timer also stops when there is no camera, but Finished is raised only
                    // for a camera, that is, only for an image started by Begin.
                    _timer.Stop();
                    if (_camera != null && !_finishedRaised)
                    {
                        _finishedRaised = true;
                        Finished?.Invoke(this, EventArgs.Empty);
                    }
                }
            };
        }

        /// <summary>Show the image animated along regions chosen inside it.
        /// Decoding of large images happens on a worker, the animation starts once the image is ready.</summary>
        /// <param name="plainSeconds">per-spot time without zooming, see <see cref="FocusCamera"/></param>
        /// <param name="drift">keep moving gently while a value is shown, see <see cref="FocusCamera"/></param>
        public void Play(FileInfo file, IReadOnlyList<FocusRegion> regions, double dwellSeconds,
            double plainSeconds, bool drift, SlideTransition transition)
        {
            // Cancelling lets an older load still running, or already posted, dispose its image
            // instead of showing it.
            _cts?.Cancel();
            // The closures hold this local source and not the field, which a later Play or Clear
            // replaces.
            var cts = _cts = new System.Threading.CancellationTokenSource();
            string path = file.FullName;
            // Clones the regions, so later changes by the caller do not affect this animation.
            List<FocusRegion> spots = regions.Select(r => r.Clone()).ToList();
            System.Threading.Tasks.Task.Run(() =>
            {
                // A file that cannot be decoded does nothing at all: the current animation keeps
                // running and Finished is not raised for this file.
                Image? image = TryLoad(path, DefaultMaxImageSide);
                if (image == null)
                    return;
                // Without a handle, BeginInvoke cannot post the call, so the image is dropped
                // here.
                if (cts.IsCancellationRequested || IsDisposed || !IsHandleCreated)
                {
                    image.Dispose();
                    return;
                }
                try
                {
                    // Ownership of the image passes to the posted call, which either disposes it
                    // or gives it to Begin.
                    BeginInvoke(() =>
                    {
                        // Checked again on the UI thread, because a newer Play or a Clear may have
                        // run between posting and running.
                        if (cts.IsCancellationRequested || IsDisposed)
                        {
                            image.Dispose();
                            return;
                        }
                        Begin(image, spots, dwellSeconds, plainSeconds, drift, transition);
                    });
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException)
                {
                    // The handle went away between the check and BeginInvoke, so the image is not
                    // shown and must be freed here.
                    image.Dispose();
                }
            });
        }

        /// <summary>How long the animation is planned to run end to end for the given number of regions.</summary>
        public static double PlannedSeconds(int regionCount, double dwellSeconds, double plainSeconds)
        {
            return FocusCamera.PlannedSeconds(regionCount, dwellSeconds, plainSeconds);
        }

        /// <summary>Start the animation of a decoded image. When a transition is chosen and something
        /// is shown, the transition starts from the frame displayed at this moment.</summary>
        private void Begin(Image image, IReadOnlyList<FocusRegion> regions, double dwellSeconds,
            double plainSeconds, bool drift, SlideTransition transition)
        {
            // The current frame is captured only when a transition is wanted and there is an image
            // or still to move away from. It must happen before ReplaceImage disposes the old
            // image.
            Bitmap? from = transition != SlideTransition.None && (_image != null || _transition.HasStill) ? CaptureFrame() : null;
            _transition.Start(from, transition);
            ReplaceImage(image);
            // The camera works in the pixels of the decoded, possibly scaled image, and uses the
            // client aspect at this moment.
            _camera = new FocusCamera(image.Width, image.Height, Aspect, regions, dwellSeconds, plainSeconds, drift);
            _finishedRaised = false;
            // Restarted after the transition starts, so both share t = 0.
            _clock.Restart();
            _timer.Start();
            Invalidate();
        }

        /// <summary>Show a picture without animation.</summary>
        public void ShowStill(Bitmap still)
        {
            // The timer is stopped first, so no tick raises Finished for the image that is being
            // dropped.
            _timer.Stop();
            ReplaceImage(null);
            _transition.Stop();
            _transition.SetStill(still);
            Invalidate();
        }

        /// <summary>The picture as the player currently draws it, ready to keep on screen while another
        /// image is loaded.</summary>
        public Bitmap? CaptureFrame()
        {
            return SlideTransitionState.Capture(ClientSize, PaintFrame);
        }

        public void Clear()
        {
            // Cancelling keeps a load still in flight from appearing later; Finished is not
            // raised.
            _cts?.Cancel();
            _cts = null;
            _timer.Stop();
            ReplaceImage(null);
            _transition.Reset();
        }

        /// <summary>Decode an image file and scale it down so its longest side is at most
        /// <paramref name="maxSide"/> pixels; smaller images are kept at their original size.
        /// null when the file is not an image (or cannot be decoded). The image is decoded at the
        /// size the animation shows, not at its (much larger) file resolution: it stays in memory for
        /// the whole animation and a big picture means a big bitmap to scale on every frame. Safe to
        /// call from a worker thread.</summary>
        internal static Image? TryLoad(string path, int maxSide)
        {
            // GDI+ reports a file that is not an image as OutOfMemoryException or
            // ArgumentException, which is why these are caught along with the IO errors.
            try
            {
                // read all bytes first, so the file is not locked while the image stays open
                using (var stream = new MemoryStream(File.ReadAllBytes(path)))
                using (var raw = Image.FromStream(stream))
                {
                    // The orientation step runs on the full image before its sides are measured,
                    // so the scale uses its dimensions after that step. The returned bitmap is a
                    // copy, so it does not depend on the stream that the using block closes.
                    PictureBoxExif.CorrectExifOrientation(raw);
                    // Example with maxSide 3200: 6000x4000 gives scale 0.533 and 3200x2133, while
                    // 1000x800 gives min(1, 3.2) = 1 and keeps its size. Math.Max(1, ...) keeps a
                    // very thin image from getting a zero side: 10000x1 gives 3200x1.
                    double scale = Math.Min(1d, (double)maxSide / Math.Max(raw.Width, raw.Height));
                    return new Bitmap(raw, new Size(Math.Max(1, (int)(raw.Width * scale)),
                        Math.Max(1, (int)(raw.Height * scale))));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                ex is OutOfMemoryException || ex is ArgumentException || ex is ExternalException)
            {
                // unreadable or no longer an image; the caller simply skips it
                AppLog.Warn($"Image '{path}' could not be loaded for the slideshow", ex);
                return null;
            }
        }

        private void ReplaceImage(Image? image)
        {
            // The field is swapped before the old image is disposed, so painting never reaches a
            // disposed image. The camera is cleared because it belongs to the old image's size;
            // Begin sets a new one.
            Image? old = _image;
            _image = image;
            _camera = null;
            old?.Dispose();
            Invalidate();
        }

        /// <summary>The client area aspect ratio, so the camera delivers views matching it</summary>
        private double Aspect
        {
            get
            {
                // A zero-height client area, for example when minimized, gives 1 and avoids
                // dividing by zero.
                return ClientSize.Height <= 0 ? 1d : (double)ClientSize.Width / ClientSize.Height;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            PaintFrame(e.Graphics);
        }

        private void PaintFrame(Graphics g)
        {
            double t = _clock.Elapsed.TotalSeconds;
            // The transition decides how the content is composed; PaintContent draws the current
            // image view at the same time t.
            _transition.Paint(g, ClientSize, BackColor, t, target => PaintContent(target, t));
        }

        private void PaintContent(Graphics g, double t)
        {
            g.Clear(BackColor);
            // Local copies, so one paint works with a single image and camera pair.
            Image? image = _image;
            FocusCamera? camera = _camera;
            if (image == null || camera == null)
            {
                // With no animation running, only the still held by the transition is drawn.
                _transition.PaintStill(g);
                return;
            }
            if (ClientSize.Width < 1 || ClientSize.Height < 1)
                return;
            // Times past the end are clamped, so the last view stays on screen.
            FocusView v = camera.Evaluate(Math.Min(t, camera.TotalSeconds));
            // Screen pixels per image pixel. Example: client 1600x900 and a view 800 image pixels
            // wide centred at (1000,600) give stretch 2, viewH 450, left 600 and top 375.
            double stretch = ClientSize.Width / v.Width;
            double viewH = v.Width / Aspect;
            double left = v.Cx - v.Width / 2, top = v.Cy - viewH / 2;

            // only the part of the view that lies inside the image is drawn; the rest keeps the
            // background color:
            double clipL = Math.Max(0, left), clipT = Math.Max(0, top);
            // Continuing the example with a 1200x800 image: clipR = min(1200, 1400) = 1200 and
            // clipB = min(800, 825) = 800. So src is (600,375,600,425) and dest is (0,0,1200,850),
            // and the rest of the control keeps the background color.
            double clipR = Math.Min(image.Width, left + v.Width), clipB = Math.Min(image.Height, top + viewH);
            // The view lies completely outside the image, so only the cleared background is shown.
            if (clipR <= clipL || clipB <= clipT)
                return;
            RectangleF src = new RectangleF((float)clipL, (float)clipT,
                (float)(clipR - clipL), (float)(clipB - clipT));
            RectangleF dest = new RectangleF((float)((clipL - left) * stretch), (float)((clipT - top) * stretch),
                (float)((clipR - clipL) * stretch), (float)((clipB - clipT) * stretch));
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using (var wrapMode = new ImageAttributes())
            {
                // mirror the image at its edges, so the interpolation at the border does not fade
                // towards the background color
                wrapMode.SetWrapMode(WrapMode.TileFlipXY);
                // Rounding the destination can shift the image by up to half a pixel between
                // frames.
                g.DrawImage(image, Rectangle.Round(dest), src.X, src.Y, src.Width, src.Height,
                    GraphicsUnit.Pixel, wrapMode);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancels a pending load, so its posted call disposes the image instead of using a
                // disposed control.
                _cts?.Cancel();
                _timer.Dispose();
                _image?.Dispose();
                _image = null;
                _transition.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
