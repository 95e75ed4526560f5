/*
 * Tells image files from video files, with Image fixed at 0 and Video at 1.
 */
namespace MediaTagger.Dom;

/// <summary>
/// Determines what type the file is. Currently supported: <br/>
///	- <b>Image</b>  Static jpeg, png, bmp, etc...<br/>
/// - <b>Video</b> mpeg, avi... etc"
/// </summary>
public enum MediaType
{
	Image = 0,
	Video = 1
}
