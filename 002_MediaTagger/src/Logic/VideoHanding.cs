/*
 * Starts the grid's preview clips one at a time. A requested item becomes mpCurrent and is played,
 * later requests wait in Items, and the current player's Playing event promotes the next waiting
 * item. StartVisibleVideosIfNeeded compares the panel's limit with the playing and waiting counts
 * to decide what to queue or pause. When a Playing event is handled, the current clip is paused
 * again if PerformanceInfos reports busy resources. Items also serves as the lock for the queue
 * and mpCurrent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LibVLCSharp.WinForms;
using MediaTagger.Controls;
using System.Windows.Forms;

namespace MediaTagger.Logic
{
    public class VideoHanding
    {
        private bool _isSuspended;
        /// <summary>
        /// Setting the flag only stops new queueing in AddVideo and StartVisibleVideosIfNeeded;
        /// nothing already playing or waiting is touched.
        /// </summary>
        public bool IsSuspended
        {
            get
            {
                return _isSuspended;
            }
            set
            {
                if (_isSuspended != value)
                {
                    _isSuspended = value;
                }
            }
        }


        public IMediaPanel FlowPanel { get; set; }
        /// <summary>
        /// Maps each waiting item to the VideoView it had when queued; a later mismatch means the
        /// control was replaced, and the entry is dropped instead of played.
        /// </summary>
        public Dictionary<PictureItemControl, VideoView> Items { get; private set; } = new Dictionary<PictureItemControl, VideoView>();
        public PictureItemControl mpCurrent;
        public bool ItemsQueueIsRunning
        {
            get
            {
                return mpCurrent != null;
            }
        }


        public VideoHanding(IMediaPanel flowPanel)
        {
            FlowPanel = flowPanel;
        }

        /// <summary>
        /// A duplicate request is ignored. A current item that is no longer visible, or that has
        /// lost its VideoView, is dropped first, so this request restarts the queue instead of
        /// waiting behind it.
        /// </summary>
        public void AddVideo(PictureItemControl toAdd)
        {
            if (IsSuspended)
            {
                return;
            }
            lock (Items)
            {
                if (Items.Keys.Contains(toAdd))
                {
                    return;
                }
                if (mpCurrent != null)
                {
                    if (!mpCurrent.IsUserVisible || mpCurrent.VlcControl == null)
                    {
                        mpCurrent = null;
                    }
                }

                if (!ItemsQueueIsRunning)
                {
                    StartItemQueue(toAdd);
                }
                else
                {
                    Items.Add(toAdd, toAdd.VlcControl);
                    if (!ItemsQueueIsRunning && Items.Any())
                    {
                        Items.Remove(toAdd);
                        StartItemQueue(toAdd);
                    }
                }
            }
        }

        private void StartItemQueue(PictureItemControl toAdd)
        {
            if (mpCurrent != null)
            {
                Items.Add(toAdd, toAdd.VlcControl);
                return;
            }
            mpCurrent = toAdd;
            RealPlayVideo(toAdd);
        }

        /// <summary>
        /// Items without a player are skipped. Media is replaced only when the player is not
        /// already opened for the item's URI, with a repeat count of 65535 so the preview loops. A
        /// player that is already playing raises no new Playing event, so for the current item the
        /// handler is called directly to keep the queue moving.
        /// </summary>
        internal void RealPlayVideo(PictureItemControl toAdd)
        {
            if (toAdd.MediaPlayer == null)
            {
                return;
            }
            var curUri = toAdd.FileUri;
            toAdd.AsyncExecuteOnMediaPlayer(nameof(RealPlayVideo), (mpToUse, _) =>
            {
                if (mpToUse.IsMediaOpenedFor(curUri) == false)
                {
                    mpToUse.SetMedia(FormMain.LibVlc, curUri, ":input-repeat=65535 :aout=directsound");
                }
                mpToUse.Mute = true;
                mpToUse.Volume = 0;
                if (!mpToUse.IsPlaying)
                {
                    mpToUse.Playing -= MediaPlayer_Playing;
                    mpToUse.Playing += MediaPlayer_Playing;
                    mpToUse.Play();
                }
                else
                {
                    if (mpToUse == mpCurrent?.MediaPlayer)
                    {
                        MediaPlayer_Playing(null, System.EventArgs.Empty);
                    }
                }
            });

        }
        /// <summary>
        /// Rejects nested handling; each exit path clears it again.
        /// </summary>
        private bool handlingPlayingEvent = false;

        /// <summary>
        /// Example: with A (same VideoView, stopped) and B waiting, the current player gets a pause
        /// check and A is removed, becomes current and is played. When A raises Playing, B is taken
        /// the same way. An empty list clears mpCurrent and ends the chain.
        /// </summary>
        private void MediaPlayer_Playing(object sender, EventArgs e)
        {
            if (handlingPlayingEvent)
            {
                return;
            }

            handlingPlayingEvent = true;

            lock (Items)
            {
                if (mpCurrent == null)
                {
                    handlingPlayingEvent = false;
                    return;
                }
                mpCurrent.AsyncExecuteOnMediaPlayer("MediaPlayer_Playing_PauseIfNeeded", (mpToUse, _) =>
                {
                    // The subscription is one-shot, so later Playing events of this player no
                    // longer advance the queue.
                    mpToUse.Playing -= MediaPlayer_Playing;
                    if (PerformanceInfos.RessourcesAreBussy())
                    {
                        mpToUse.Pause();
                    }
                });
                while (true)
                {
                    var kvp = Items.FirstOrDefault();
                    PictureItemControl nextElement = kvp.Key;
                    if (nextElement != null)
                    {
                        Items.Remove(nextElement);

                        // The item's control changed after queueing, so this stale entry is
                        // discarded and the next one is tried.
                        if (nextElement.VlcControl != kvp.Value)
                        {
                            continue;
                        }
                    }

                    if (nextElement != null)
                    {
                        mpCurrent = nextElement;
                        Items.Remove(nextElement);
                        if (kvp.Value == nextElement.VlcControl)
                        {
                            var mediaPlayer = nextElement.MediaPlayer;
                            if (mediaPlayer != null && !mediaPlayer.IsPlaying)
                            {
                                RealPlayVideo(nextElement);
                                handlingPlayingEvent = false;
                                return;
                            }
                        }

                        // No player, or already playing, means no Playing event will arrive. The
                        // flag is cleared first so the recursive call advances to the next entry
                        // instead of being rejected.
                        handlingPlayingEvent = false;
                        MediaPlayer_Playing(this, System.EventArgs.Empty);
                        return;
                    }
                    if (nextElement == null)
                    {
                        break;
                    }
                }

                handlingPlayingEvent = false;
                mpCurrent = null;
            }
        }

        /// <summary>
        /// A waiting item is simply dropped. If it was not waiting but is current, the queue is
        /// advanced so it does not stay blocked on a removed item.
        /// </summary>
        public void Remove(PictureItemControl toRemove)
        {
            lock (Items)
            {
                if (!Items.Remove(toRemove) && mpCurrent == toRemove)
                {
                    MediaPlayer_Playing(toRemove, System.EventArgs.Empty);
                }
            }
        }

        public int PlayingVideosCount
        {
            get
            {
                if (FlowPanel != null)
                {
                    return FlowPanel.Controls.OfType<PictureItemControl>().Count(x => x.IsPlayingVideo);
                }
                return 0;
            }
        }
        public bool _isStartingVideos = false;
        /// <summary>
        /// The reserve is the limit minus the playing and waiting clips. With a limit of 4, 2
        /// playing and 1 waiting, it is 1, so one stopped clip that is more than half visible gets
        /// queued; clips without a preview are queued even with no reserve. With a limit of 2 and 4
        /// playing, it is -2, and the first two such playing clips other than mpCurrent are paused.
        /// </summary>
        internal void StartVisibleVideosIfNeeded(bool startMpCurrentIfNeeded = false)
        {
            if (IsSuspended || _isStartingVideos)
            {
                return;
            }
            _isStartingVideos = true;
            if (startMpCurrentIfNeeded)
            {
                lock (Items)
                {
                    if (mpCurrent != null)
                    {
                        if (!mpCurrent.IsPlayingVideo)
                        {
                            RealPlayVideo(mpCurrent);
                        }
                        else
                        {
                            // An already playing current item is released so the next request
                            // starts a new queue.
                            mpCurrent = null;
                        }
                    }
                }
            }


            int currentVideoReserve = FlowPanel.MaxVideoPlayingItems - PlayingVideosCount - Items.Count;
            try
            {
                foreach (var mediaItem in FlowPanel.Controls.OfType<PictureItemControl>().Where(x => x.IsVideo))
                {
                    if (mediaItem.IsUserVisible)
                    {
                        if (mediaItem.VisibilityType == VisibilityType.Visible || mediaItem.VisibilityType == VisibilityType.PartialVisibleMoreThenHalf)
                        {
                            lock (Items)
                            {
                                if (Items.Keys.Contains(mediaItem))
                                {
                                    continue;
                                }
                            }
                            if (!mediaItem.IsPlayingVideo)
                            {
                                if (currentVideoReserve > 0)
                                {
                                    AddVideo(mediaItem);
                                    currentVideoReserve--;
                                    continue;
                                }

                                if (mediaItem.GotVideoPreview)
                                {
                                    continue;
                                }
                                AddVideo(mediaItem);
                            }
                            else if (currentVideoReserve < 0)
                            {
                                if (mpCurrent != mediaItem)
                                {
                                    mediaItem.AsyncExecuteOnMediaPlayer("StartVisibleVideosIfNeeded_Pause", (mpToUse, _) =>
                                    {
                                        if (mpToUse.IsPlaying)
                                        {
                                            mpToUse.Pause();
                                        }
                                    });
                                    currentVideoReserve++;
                                }
                            }
                            continue;
                        }
                    }
                    // Items that are not user-visible, or are less than half visible, lose their
                    // waiting place.
                    lock (Items)
                    {
                        Items.Remove(mediaItem);
                    }
                }
            }
            // Sometimes there can be a collection error
            catch (InvalidOperationException) { /* No need to handle */ }
            finally
            {
                _isStartingVideos = false;
            }
        }

        /// <summary>
        /// Also detaches the Playing handler from the current player, so stopping it cannot advance
        /// the queue.
        /// </summary>
        internal void ClearState()
        {
            lock (Items)
            {
                Items.Clear();
            }


            mpCurrent?.AsyncExecuteOnMediaPlayer(nameof(ClearState), (mpToUse, _) =>
                 {
                     mpToUse.Playing -= MediaPlayer_Playing;
                     if (mpToUse.IsPlaying)
                     {
                         mpToUse.Stop();
                         mpToUse.ClearMedia();
                     }
                 });
        }
    }
}
