/*
 * Rotates the picture box image at once but collects the turns for one file as a count from 0 to
 * 3, writing them through ImageRotationService only when Commit runs or another file is rotated;
 * Discard drops them unwritten. Commit reports a written rotation to the optional onRotated
 * callback and a caught failure to onError.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MediaTagger.Controls;
using MediaTagger.Dom;
using MediaTagger.Services;

namespace MediaTagger.Ui;

/// <summary>
/// Rotates the displayed image in quarter turns and writes the accumulated rotation
/// to the file when it is committed.
/// </summary>
/// <remarks>
/// Rotation is applied to the <b>currently loaded image</b> — the one in the picture box.
/// Rotations are accumulated per file, so repeated key presses cost nothing until the
/// rotation is committed.
/// </remarks>
internal class ImageRotationController {
    private readonly PictureBoxExif _pictureBox;
    private readonly ImageZoomController _zoom;
    private readonly Action<FileInfo, Exception> _onError;
    private readonly Action<FileInfo, int> _onRotated;

    private FileInfo _file;
    /// <summary>
    /// Pending quarter turns for _file, kept between 0 and 3.
    /// </summary>
    private int _quarterTurns;

    public ImageRotationController(PictureBoxExif pictureBox, ImageZoomController zoom, Action<FileInfo, Exception> onError, Action<FileInfo, int> onRotated = null) {
        _onRotated = onRotated;
        _pictureBox = pictureBox;
        _zoom = zoom;
        _onError = onError;
    }

    /// <summary>
    /// Whether the currently displayed image may be rotated: it is an image this program
    /// can write back, and it is the file the picture box is actually showing.
    /// </summary>
    public bool CanRotate(FileInfo fi) =>
        fi != null &&
        ImageRotationService.CanRotate(fi) &&
        string.Equals(_pictureBox.LoadedFileName, fi.FullName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rotates the displayed image, committing any pending rotation of a different file first.
    /// </summary>
    public void Rotate(FileInfo fi, int quarterTurns) {
        if (!CanRotate(fi)) {
            return;
        }

        // Turns belong to one file, so a pending rotation of another file is written before this
        // one starts collecting.
        if (_file != null && !SameFile(_file, fi)) {
            Commit();
        }

        _file = fi;
        // Normalised so negative turns wrap: 0 plus -1 is -1, % 4 keeps -1, adding 4 gives 3 and %
        // 4 keeps 3. Four single turns bring it back to 0.
        _quarterTurns = ((_quarterTurns + quarterTurns) % 4 + 4) % 4;

        // The box turns by this call's delta, not by the accumulated total.
        _pictureBox.RotateImage(quarterTurns);

        // The rotated image has swapped dimensions. Zooming is relative to the fitted size,
        // so return to it rather than scaling a picture the new orientation left behind.
        _zoom.FitToWindow();
    }

    /// <summary>
    /// Writes a pending rotation to the file. Returns whether a rotation was written.
    /// </summary>
    public bool Commit() {
        var file = _file;
        var turns = _quarterTurns;

        // State is cleared before writing, so a failed write is not retried by the next Commit.
        _file = null;
        _quarterTurns = 0;

        // Zero turns, for example after four single turns in one direction, write nothing.
        if (file == null || turns == 0) {
            return false;
        }

        try {
            ImageRotationService.Rotate(file, turns);
            _onRotated?.Invoke(file, turns);
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or ArgumentException or OutOfMemoryException or ExternalException) {
            AppLog.Warn($"Image '{file.FullName}' could not be rotated", ex);
            _onError.Invoke(file, ex);
            return false;
        }
    }

    /// <summary>Drops a pending rotation for files that are no longer displayed.</summary>
    public void Discard(IEnumerable<FileInfo> files) {
        if (_file != null && files.Any(f => SameFile(f, _file))) {
            _file = null;
            _quarterTurns = 0;
        }
    }

    private static bool SameFile(FileInfo a, FileInfo b) =>
        string.Equals(a.FullName, b.FullName, StringComparison.OrdinalIgnoreCase);
}
