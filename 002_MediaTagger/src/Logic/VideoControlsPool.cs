/*
 * Supplies the pooled video surfaces for the thumbnail grid. The base ControlPool obtains each new
 * VideoView from CreateControl, and each view carries its own muted LibVLC player with input
 * handling off, whose errors are only logged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;

namespace MediaTagger.Logic
{
    // Une fabrique gère la création les VideoViews - l'important est la création ici
    internal class VideoControlsPool : ControlPool<VideoView>
    {
        public VideoControlsPool(int controlsCount, Size controlSize) : base(controlsCount, controlSize)
        {
        }

        protected override VideoView CreateControl()
        {
            // Building a control before FormMain.LibVlc is set throws InvalidOperationException
            // rather than creating a player without an engine.
            LibVLC libVlc = FormMain.LibVlc ?? throw new InvalidOperationException("LibVLC is not initialized yet.");
            var vlcControl = new VideoView()
            {
                MediaPlayer = new MediaPlayer(libVlc)
                {
                    EnableMouseInput = false,
                    EnableKeyInput = false,
                    EnableHardwareDecoding = true,
                    Mute = true,
                    Volume = 0,
                },
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = System.Drawing.Color.Black,
                Size = ControlSize,
                Location = new System.Drawing.Point(0, 0),
                Name = "vlcControl",
            };
            vlcControl.MediaPlayer.EncounteredError += MediaPlayer_EncounteredError;
            return vlcControl;
        }
        protected override bool ShrinksByDisposing => false;

        /// <summary>
        /// Logs a fixed warning without the error details; playback is neither stopped nor retried
        /// here.
        /// </summary>
        private void MediaPlayer_EncounteredError(object sender, EventArgs e)
        {
            AppLog.Warn("LibVLC reported an error while playing a video in the multiple view.", null);
        }
    }
}
