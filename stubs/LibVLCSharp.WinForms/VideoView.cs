/*
 * Stand-in for LibVLCSharp.WinForms' VideoView, which no registry here serves: a Control whose
 * native window is handed to its MediaPlayer, as a window handle on Windows and as an X11 window
 * under Mono, so LibVLC draws the video into it.
 */
using System;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms;

public class VideoView : Control
{
    private MediaPlayer? _mediaPlayer;

    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (_mediaPlayer == value)
                return;
            Detach();
            _mediaPlayer = value;
            Attach();
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Attach();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        Detach();
        base.OnHandleDestroyed(e);
    }

    private void Attach()
    {
        if (_mediaPlayer == null || !IsHandleCreated)
            return;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            _mediaPlayer.Hwnd = Handle;
        else
            _mediaPlayer.XWindow = (uint)Handle.ToInt64();
    }

    private void Detach()
    {
        if (_mediaPlayer == null)
            return;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            _mediaPlayer.Hwnd = IntPtr.Zero;
        else
            _mediaPlayer.XWindow = 0;
    }
}
