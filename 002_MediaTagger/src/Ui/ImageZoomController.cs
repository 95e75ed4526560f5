/*
 * Zooms a picture box inside a scrollable parent in steps of 1.2 from the image's own size,
 * docking it to fill the parent when it fits in either direction and otherwise sizing it
 * absolutely so the parent scrolls. The mouse wheel on the box or on a second control calls
 * ChangeZoom, which applies the level through SetZoomLevel and then centres the scroll position;
 * dragging with the left button pans. FitToWindow and Reset set the level back to 0.
 */
using MediaTagger.Controls;
using MediaTagger.Dom;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MediaTagger.Ui;

/// <summary>
/// Handles image zooming, panning and centering for the description and single view pictures.
/// </summary>
internal class ImageZoomController {
    /// <summary>
    /// The scale is ZoomFactor to the power of the level: level 2 is 1.44, so a 1000 pixel wide
    /// image becomes 1440 pixels; level -10 is about 0.16.
    /// </summary>
    private const float ZoomFactor = 1.2f;
    private const int MaxZoomLevel = 10;
    private const int MinZoomLevel = -10;

    private readonly PictureBoxExif _pictureBox;

    private int _currentZoomLevel;
    /// <summary>
    /// Where the button went down, in picture box coordinates; MouseMove pans relative to it.
    /// </summary>
    private Point _mouseDown;

    /// <summary>
    /// Wires up zooming, panning and centering on the picture box and on the mouse wheel source.
    /// </summary>
    public ImageZoomController(PictureBoxExif pictureBox, Control wheelSource, Func<bool> isSingleViewActive) {
        _pictureBox = pictureBox;
        _pictureBox.Cursor = Cursors.Hand;

        _pictureBox.MouseDown += (_, e) => _mouseDown = new Point(e.X, e.Y);
        _pictureBox.MouseMove += PictureBox_MouseMove;

        // Focus is taken on click, and on hover in single view, because wheel events go to the
        // focused control.
        _pictureBox.Click += (_, _) => _pictureBox.Focus();
        _pictureBox.MouseWheel += (_, e) => ChangeZoom(e.Delta > 0);
        wheelSource.MouseWheel += (_, e) => ChangeZoom(e.Delta > 0);

        _pictureBox.MouseEnter += (_, _) => {
            if (isSingleViewActive()) {
                _pictureBox.Focus();
            }
        };
    }

    /// <summary>
    /// Resets the zoom level.
    /// </summary>
    public void Reset() {
        // Only the level changes; dock and scroll position stay as they are.
        _currentZoomLevel = 0;
    }

    /// <summary>
    /// Fits the image to the client area: zoom level, panning position and docking are back at their defaults.
    /// </summary>
    public void FitToWindow() {
        _currentZoomLevel = 0;

        if (_pictureBox.Parent is ScrollableControl parent) {
            parent.AutoScrollPosition = Point.Empty;
        }

        _pictureBox.Dock = DockStyle.Fill;
    }

    private void PictureBox_MouseMove(object sender, MouseEventArgs e) {
        if (_pictureBox.Parent is not ScrollableControl parent) return;

        if (e.Button == MouseButtons.Left) {
            if (parent.VerticalScroll.Visible || parent.HorizontalScroll.Visible) {
                // The AutoScrollPosition getter returns negative offsets while the setter takes
                // positive ones, so subtracting the getter adds the current offset: scrolled 100
                // right, dragging from x 50 to x 30 sets 50 - 30 + 100 = 120.
                parent.AutoScrollPosition = new Point(_mouseDown.X - e.X - parent.AutoScrollPosition.X,
                                                      _mouseDown.Y - e.Y - parent.AutoScrollPosition.Y);
            }
        }
    }

    /// <summary>
    /// Zooms the picture in or out relative to the fitted image size.
    /// </summary>
    public void ChangeZoom(bool zoomIn) {
        // A picture that is docked to fill is not shrunk further by zooming out.
        if (_pictureBox.Dock == DockStyle.Fill && !zoomIn) return;

        if (_pictureBox.Parent is not ScrollableControl parent) return;

        parent.SuspendLayout();
        _pictureBox.SuspendLayout();

        parent.AutoScrollPosition = Point.Empty;

        try {
            if (zoomIn && _currentZoomLevel < MaxZoomLevel) {
                // Zooming in steps the level up until the box no longer fits the parent or
                // MaxZoomLevel is reached, so a notch does not stop on a level that still shows
                // the filled picture.
                do {
                    _currentZoomLevel++;
                    SetZoomLevel(_currentZoomLevel);

                    if (_pictureBox.Dock != DockStyle.Fill) break;
                } while (_currentZoomLevel < MaxZoomLevel);
            } else if (!zoomIn && _currentZoomLevel > MinZoomLevel) {
                _currentZoomLevel--;
                SetZoomLevel(_currentZoomLevel);
            }

            // Centres the view with LargeChange taken as the visible extent: a 2000 pixel wide box
            // with LargeChange 800 scrolls to 600.
            parent.AutoScrollPosition = new Point((_pictureBox.Width - parent.HorizontalScroll.LargeChange) / 2, 
                                                  (_pictureBox.Height - parent.VerticalScroll.LargeChange) / 2);
        } finally {
            _pictureBox.ResumeLayout();
            parent.ResumeLayout();
        }
    }

    private void SetZoomLevel(int level) {
        if (_pictureBox.PictureImage is not { } image) return;
        if (_pictureBox.Parent is not ScrollableControl parent) return;

        _pictureBox.SuspendLayout();

        try {
            var scale = (float)Math.Pow(ZoomFactor, level);

            _pictureBox.Width = (int)(image.Width * scale);
            _pictureBox.Height = (int)(image.Height * scale);

            var fitsX = _pictureBox.Width < parent.Width;
            var fitsY = _pictureBox.Height < parent.Height;

            // Fill is chosen as soon as either side fits, so scrolling starts only when both sides
            // are larger than the parent.
            if (fitsX || fitsY) {
                _pictureBox.Dock = DockStyle.Fill;
            } else {
                _pictureBox.Dock = DockStyle.None;
                _pictureBox.Location = new Point(0, 0);
                _pictureBox.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            }
        } catch (Exception ex) when (ex is OverflowException or ArgumentException) {
            // A picture that cannot be scaled is ignored rather than throwing through a wheel notch.
            AppLog.Warn("Zoom level could not be applied", ex);
        } finally {
            _pictureBox.ResumeLayout();
        }
    }
}
