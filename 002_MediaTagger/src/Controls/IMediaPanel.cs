/*
 * Declares what a scrolling media panel offers its item controls: scroll and size geometry, a pool
 * of video and image controls that are handed out and then returned, video playback with a cap on
 * concurrent players, per-item event wiring, and key preview forwarding. VisibilityType grades how
 * much of an item is showing.
 */
using MediaTagger.Logic;
using System.Windows.Forms;
using LibVLCSharp.WinForms;

namespace MediaTagger.Controls;

public interface IMediaPanel
{
	VScrollProperties VerticalScroll { get; }
	int Width { get; }
	int Height { get; }
	Padding Padding { get; }
	Padding DefaultMarginForItem { get; }
	Padding Margin { get; }
	Control.ControlCollection Controls { get; }
	VideoView GetFreeVideoControl();
	PictureBoxExif GetFreeImageControl();
	void FreeVideoControl(PictureItemControl control);
	void FreeImageControl(PictureItemControl control);
	void PlayVideo(PictureItemControl item);
	/// <summary>
	/// The message is passed by ref, so the panel can change it for the caller.
	/// </summary>
	void DoProcessKeyPreview(ref Message m, Keys keyData);
	int MaxVideoPlayingItems { get; }
	VideoHanding VideoHanding { get; }
	void RegisterItemEvents(PictureItemControl ctrl);
	void DeregisterItemEvents(PictureItemControl ctrl);
	void SuspendLayout();
	void ResumeLayout();
	Control? GetChildAtPoint(System.Drawing.Point pt);
	void ScrollControlIntoView(Control activeControl);
}

public enum VisibilityType
{
	Invisible,
	PartialVisible,
	PartialVisibleMoreThenHalf,
	Visible
}
