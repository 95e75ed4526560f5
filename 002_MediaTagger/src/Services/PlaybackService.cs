/*
 * Switches a form between showing a still picture and playing a video through LibVLC, and drives
 * pause, resume, seek, mute and volume on one shared MediaPlayer. The controls and the LibVLC
 * instance are fetched through delegates on each use rather than held. UI changes are marshalled
 * to the form's thread through SafeInvoke or BeginInvoke, and player operations are queued onto
 * the player with RunQueued. Show, StopVideo and ClearMedia replace a single
 * CancellationTokenSource, so a load that is still waiting gives up once a newer request arrives.
 * After a video's audio device is reported, the volume is reapplied a few more times.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using MediaTagger.Controls;
using MediaTagger.Logic;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MediaTagger.Services
{
    public class PlaybackService : IDisposable
    {
        /// <summary>
        /// Getters are called fresh on every use rather than cached, so the service always sees
        /// whatever control or LibVLC instance the form holds at that moment.
        /// </summary>
        private readonly Func<LibVLC?> _getLibVlc;
        private readonly Func<VideoView?> _getVideoBox;
        private readonly Func<PictureBoxExif?> _getPictureBox;
        private readonly Func<VlcControlPanel?> _getVlcControlPanel;
        private readonly Func<int> _getVolume;
        /// <summary>
        /// Control whose thread owns the UI; SafeInvoke and the sound restore both marshal onto it.
        /// </summary>
        private readonly Control _invokeTarget;

        /// <summary>
        /// Token source of the current request; it is replaced, never reused, so each Show gets a
        /// token that only a later request or Dispose can cancel.
        /// </summary>
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// Guards the cancel, dispose and replace sequence in RenewToken against Dispose running at
        /// the same time.
        /// </summary>
        private readonly object _ctsLock = new();

        // The player whose AudioDevice event already has our handler subscribed.
        // The MediaPlayer object is reused across media loads, so we subscribe once
        // per player instead of accumulating a new subscription on every video load.
        private MediaPlayer? _soundHookedPlayer;

        public PlaybackService(
            Func<LibVLC?> getLibVlc,
            Func<VideoView?> getVideoBox,
            Func<PictureBoxExif?> getPictureBox,
            Func<VlcControlPanel?> getVlcControlPanel,
            Func<int> getVolume,
            Control invokeTarget)
        {
            _getLibVlc = getLibVlc;
            _getVideoBox = getVideoBox;
            _getPictureBox = getPictureBox;
            _getVlcControlPanel = getVlcControlPanel;
            _getVolume = getVolume;
            _invokeTarget = invokeTarget;
        }

        public void Show(FileInfo fi)
        {
            // Null input is ignored without renewing the token, so whatever is currently showing
            // or playing carries on.
            if (fi == null)
            {
                return;
            }

            // Renewing first cancels any earlier Show that is still waiting on the UI thread or in
            // the player queue.
            CancellationToken token = RenewToken();

            // Anything FileService does not report as an image is treated as a video.
            if (FileService.IsImageFile(fi))
            {
                ShowImage(fi, token);
                return;
            }

            ShowVideoAsync(fi, token);
        }

        public void StopVideo()
        {
            // Cancels a pending load so it cannot start playback after this stop; the player is
            // left muted until ResumeVideo or RestoreSound unmutes it.
            RenewToken();
            MediaPlayer? mp = GetMediaPlayer();
            mp?.RunQueued(p =>
            {
                p.Mute = true;
                p.Stop();
            });
        }

        public void ClearMedia()
        {
            // Unlike StopVideo, this leaves the mute state alone and also detaches the media from
            // the player.
            RenewToken();
            MediaPlayer? mp = GetMediaPlayer();
            mp?.RunQueued(p =>
            {
                p.Stop();
                p.ClearMedia();
            });
        }

        public void PauseVideo()
        {
            // The token is not renewed, so a load already queued still goes ahead; the mute here
            // is undone by ResumeVideo.
            MediaPlayer? mp = GetMediaPlayer();
            mp?.RunQueued(p =>
            {
                p.Mute = true;
                p.SetPause(true);
            });
        }

        public void ResumeVideo()
        {
            MediaPlayer? mp = GetMediaPlayer();
            // With no media loaded there is nothing to resume, so no Play is queued at all.
            if (mp == null || !mp.HasMedia())
            {
                return;
            }

            // Volume is read here on the calling thread, so the queued lambda only touches the
            // player.
            int volume = _getVolume();
            mp.RunQueued(p =>
            {
                p.Mute = false;
                p.Volume = volume;
                p.Play();
            });
        }

        /// <summary>
        /// Unmute and restore volume without resuming playback.
        /// </summary>
        public void RestoreSound()
        {
            MediaPlayer? mp = GetMediaPlayer();
            if (mp == null)
            {
                return;
            }

            int volume = _getVolume();
            mp.RunQueued(p =>
            {
                p.Mute = false;
                p.Volume = volume;
            });
        }

        /// <summary>
        /// False when there is no video box or no player.
        /// </summary>
        public bool IsVideoPlaying => GetMediaPlayer()?.IsPlaying ?? false;

        public bool HasVideoLoaded
        {
            get
            {
                MediaPlayer? mp = GetMediaPlayer();
                return mp != null && mp.HasMedia();
            }
        }

        public void Seek(int offsetSeconds)
        {
            MediaPlayer? mp = GetMediaPlayer();
            mp?.RunQueued(p =>
            {
                if (!p.HasMedia())
                {
                    return;
                }

                long length = p.Length;
                // A length of zero or less means the length is not known yet, so there is no bound
                // to clamp to and the seek is dropped.
                if (length <= 0)
                {
                    return;
                }

                // The offset is in seconds and player time in milliseconds; for example, Time 5000
                // with offset -10 gives -5000 and seeks to 0, while Time 118000 in a 120000 ms
                // video with offset +10 is clamped to 120000.
                long target = p.Time + (offsetSeconds * 1000L);
                p.Time = Math.Max(0, Math.Min(target, length));
            });
        }

        public void Dispose()
        {
            // Unsubscribe on the player's own serial task, after every queued operation,
            // so no libvlc call is still running against this player when callbacks are torn down.
            MediaPlayer? mp = _soundHookedPlayer;
            mp?.RunQueued(p => p.AudioDevice -= OnPlayerAudioDevice);

            lock (_ctsLock)
            {
                // Cancelling makes any load still waiting in the queue or in SpinWaitForState
                // return early.
                _cts.Cancel();
                _cts.Dispose();
            }
        }

        /// <summary>
        /// Cancels the old token and swaps in a new source under the lock, so the returned token
        /// belongs to the newest request alone.
        /// </summary>
        private CancellationToken RenewToken()
        {
            lock (_ctsLock)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = new CancellationTokenSource();
                return _cts.Token;
            }
        }

        private MediaPlayer? GetMediaPlayer() => _getVideoBox()?.MediaPlayer;

        private void ShowImage(FileInfo fi, CancellationToken token)
        {
            MediaPlayer? mp = GetMediaPlayer();
            // The stop is only queued; the picture is shown without waiting for it to complete.
            mp?.RunQueued(p => p.Stop());

            if (token.IsCancellationRequested)
            {
                return;
            }

            SafeInvoke(() =>
            {
                // Checked again on the UI thread because a newer Show may have renewed the token
                // before this delegate runs.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                _getVideoBox()!.Visible = false;
                _getVlcControlPanel()!.Visible = false;
                PictureBoxExif pictureBox = _getPictureBox()!;
                pictureBox.Visible = true;
                pictureBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
                pictureBox.Dock = DockStyle.Fill;
                pictureBox.SetImageLocation(fi);
                pictureBox.Refresh();
            });
        }

        private void ShowVideoAsync(FileInfo fi, CancellationToken token)
        {
            // The view is switched first through a blocking invoke, then the load is queued; the
            // method returns without waiting for playback to begin.
            SafeInvoke(() =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                _getPictureBox()!.Visible = false;
                _getVideoBox()!.Visible = true;
                _getVlcControlPanel()!.Visible = true;
            });

            if (token.IsCancellationRequested)
            {
                return;
            }

            // Read before queuing, so the lambda below works only on captured values.
            LibVLC? libVlc = _getLibVlc();
            int volume = _getVolume();

            MediaPlayer? mp = GetMediaPlayer();
            if (mp == null)
            {
                return;
            }

            // :input-repeat=0     - always play the file exactly once, never loop
            // :aout=directsound   - use the DirectSound audio output instead of the automatic selection
            mp.RunQueued(p =>
            {
                // The token can be cancelled while this work waits in the queue, so each stage
                // checks it again.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // If the previous video is still playing or paused, hard-stop it first
                // and wait until it reports Stopped before switching the media - otherwise
                // the backend keeps playing the old file alongside the new one.
                if (p.IsPlaying || p.State == VLCState.Paused)
                {
                    p.Stop();
                    // If the old video does not reach Stopped within 300 ms, or a newer request
                    // cancels the wait, this load is abandoned and no new media is set.
                    if (!SpinWaitForState(p, VLCState.Stopped, 300, token))
                    {
                        return;
                    }
                }

                if (token.IsCancellationRequested)
                {
                    return;
                }

                p.SetMedia(libVlc!, new Uri(fi.FullName), ":input-repeat=0 :aout=directsound");
                // Unmute BEFORE Play and restore the volume at once, then again once the audio device is reported.
                p.Mute = false;
                p.Volume = volume;
                // Hooked before Play, so the audio device report for this start already reaches
                // the handler.
                HookSoundRestore(p);
                p.Play();
            });
        }

        // Subscribe the sound-restore handler once per distinct player. The handler only schedules
        // work that posts to the UI thread, so it never accumulates as repeated subscriptions.
        private void HookSoundRestore(MediaPlayer mp)
        {
            // Only a player instance not seen before gets subscribed; a repeat call for the same
            // player returns here.
            if (ReferenceEquals(_soundHookedPlayer, mp))
            {
                return;
            }

            _soundHookedPlayer = mp;
            mp.AudioDevice += OnPlayerAudioDevice;
        }

        private void OnPlayerAudioDevice(object? sender, MediaPlayerAudioDeviceEventArgs e)
        {
            // The stored player is used rather than the event sender, and the task is discarded so
            // the event handler returns at once.
            MediaPlayer? mp = _soundHookedPlayer;
            if (mp != null)
            {
                _ = ApplySoundWhenReadyAsync(mp);
            }
        }

        // The audio output may not be ready yet when the device is reported, so the volume
        // is reapplied a few times with growing delays to cover slow starts.
        private async System.Threading.Tasks.Task ApplySoundWhenReadyAsync(MediaPlayer mp)
        {
            try
            {
                // The delays run one after another, so the volume is reapplied about 150, 550 and
                // 1550 ms after the device report.
                foreach (int delay in new[] { 150, 400, 1000 })
                {
                    // ConfigureAwait(false) resumes on a pool thread; the BeginInvoke below moves
                    // the volume read back to the UI thread.
                    await System.Threading.Tasks.Task.Delay(delay).ConfigureAwait(false);
                    _invokeTarget.BeginInvoke(() =>
                    {
                        // Read again on each pass, so a volume change made in the meantime is
                        // picked up.
                        int volume = _getVolume();
                        mp.RunQueued(p =>
                        {
                            p.Mute = false;
                            p.Volume = volume;
                        });
                    });
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
            {
                // The form is already disposed or shutting down - nothing to restore.
            }
            catch (Exception ex)
            {
                AppLog.Error("Restoring the sound after the audio output started failed", ex);
            }
        }

        /// <summary>
        /// Polls every 10 ms until the state matches, the token is cancelled or maxMs passes, which
        /// for 300 ms is about 30 polls; it blocks the thread that runs the queued work while it
        /// waits.
        /// </summary>
        private static bool SpinWaitForState(MediaPlayer mp, VLCState target, int maxMs, CancellationToken token)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(maxMs);
            while (DateTime.UtcNow < deadline)
            {
                if (token.IsCancellationRequested)
                {
                    return false;
                }

                if (mp.State == target)
                {
                    return true;
                }

                Thread.Sleep(10);
            }

            // One last check after the deadline, so a state reached during the final sleep still
            // counts.
            return mp.State == target;
        }

        /// <summary>
        /// Runs the action on the UI thread, synchronously when called from another thread; if the
        /// form is disposed or closing, the exception is ignored and the action is simply skipped.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            try
            {
                if (_invokeTarget.InvokeRequired)
                {
                    _invokeTarget.Invoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
