/*
 * Pairs a queued player callback with its caller name, which is used to filter repeated commands.
 */
namespace MediaTagger.Controls;

public class AsyncInfo
{

	public Action<LibVLCSharp.Shared.MediaPlayer, LibVLCSharp.WinForms.VideoView> Calback { get; set; }
	public string Info { get; set; }

	public AsyncInfo(Action<LibVLCSharp.Shared.MediaPlayer, LibVLCSharp.WinForms.VideoView> calback, string info)
	{
		Calback = calback;
		Info = info;
	}
}
