/*
 * Gives a file context menu read-only viewer state, such as view mode, slide show, focus editing
 * and selection, together with the commands it can run against the viewer.
 */
using MediaTagger.Dom;

namespace MediaTagger.Ui;

internal interface IFileContextMenuHost
{
	bool IsMultiView { get; }
	bool IsSlideShowActive { get; }
	bool IsFullScreen { get; }
	int FileCount { get; }
	bool HasSelection { get; }
	/// <summary>
	/// The forward flag picks the same direction here as in Navigate.
	/// </summary>
	bool CanNavigate(bool forward);
	bool CanRotate { get; }
	bool CanEditFocus { get; }
	bool IsFocusEditing { get; }
	bool CanPreviewFocus { get; }
	bool IsPreviewing { get; }
	int FocusCount { get; }
	bool SlideShowEffects { get; }
	SlideTransition SlideShowTransition { get; }

	void ToggleSlideShow();
	void ToggleFullScreen();
	void ZoomSingleView(bool zoomIn);
	void Rotate(int quarterTurns);
	void ToggleFocusEdit();
	void TogglePreview();
	void ClearFocus();
	void ToggleSlideShowEffects();
	void SetSlideShowTransition(SlideTransition transition);
	void Navigate(bool forward);
	void DeleteSelection();
	void ShowSelectionInExplorer();
	void SetWallpaper(Wallpaper.Style style);
}
