/*
 * Builds the file context menu from the host's current state each time it opens, with each entry
 * delegating its action to IFileContextMenuHost. The order of sections is: display and slideshow
 * options, zoom, single-view rotation and focus-area entries, tag entries from
 * TaggingPanelController, then file actions that need a selection. Item clicks do not close the
 * menu on their own. The Closing handler cancels them so the menu stays open and a tag submenu can
 * be reopened, and entries that should dismiss it call Close themselves. In multi-view, zooming
 * moves the shared trackbar directly instead of going through the host.
 */
using MediaTagger.Dom;
using MediaTagger.Services;

namespace MediaTagger.Ui
{
    /// <summary>
    /// Builds the image context menu freshly each time it opens, so its
    /// state (multi-view, selection, rotatability) is always current.
    /// </summary>
    class FileContextMenuController
    {
        readonly ContextMenuStrip _menu;
        readonly IFileContextMenuHost _host;
        readonly TaggingPanelController _tagging;
        readonly TrackBar _multiViewZoomBar;

        public FileContextMenuController(ContextMenuStrip menu, IFileContextMenuHost host, TaggingPanelController tagging, TrackBar multiViewZoomBar)
        {
            _menu = menu;
            _host = host;
            _tagging = tagging;
            _multiViewZoomBar = multiViewZoomBar;

            _menu.Opening += Menu_Opening;
            _menu.Closing += Menu_Closing;
            // Keep the menu open while the pointer is over it (e.g. while
            // picking a tag from a submenu).
            _menu.MouseEnter += (_, _) => _menu.AutoClose = false;
            _menu.MouseLeave += (_, _) => _menu.AutoClose = true;
        }

        public bool IsVisible => _menu.Visible;

        public void Close() => _menu.Close();

        public void RefreshIfVisible()
        {
            if (_menu.Visible)
            {
                Recreate();
            }
        }

        void Menu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Recreate();
            // The strip holds no items before its first Recreate, and WinForms presets Cancel for
            // an empty strip; resetting it lets the freshly built menu open.
            e.Cancel = false;
        }

        void Menu_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            // && binds tighter than ||. Every item click cancels the close, but a focus change
            // cancels it only when a tag submenu is waiting to be reopened. Close() calls use a
            // different reason and still close the menu.
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked
                || e.CloseReason == ToolStripDropDownCloseReason.AppFocusChange && _tagging.ContextMenuDropDownToReopen is not null)
            {
                // Captured before the deferred call, because the lambda resets the property
                // itself.
                var dropDown = _tagging.ContextMenuDropDownToReopen;
                // Don't close the context menu - after the BeginInvoke, the tag submenu should be reopened
                _menu.BeginInvoke(() =>
                {
                    dropDown?.ShowDropDown();
                    _tagging.ContextMenuDropDownToReopen = null;
                });
                e.Cancel = true;
            }
        }

        void Recreate()
        {
            var multi = _host.IsMultiView;

            // The menu gets rebuilt on every right-click.  Clearing, adding and
            // filling the entries while it is visible would flicker.
            _menu.SuspendLayout();
            try
            {
                _menu.Items.Clear();

                AddDisplayItems(multi);

                _tagging.AddContextMenuItems(_menu);

                // With no files there is nothing to show, delete or use as wallpaper, so these
                // entries are left out rather than disabled.
                if (_host.FileCount > 0)
                {
                    var sel = _host.HasSelection;

                    AddItem(multi ? "Show selected files in explorer" : "Show file in explorer", sel, _host.ShowSelectionInExplorer);
                    AddItem(multi ? "Delete selected files" : "Delete file", sel, _host.DeleteSelection);
                    AddItem("Set as wallpaper (centered)", sel, () => _host.SetWallpaper(Wallpaper.Style.Centered));
                    AddItem("Set as wallpaper (stretched)", sel, () => _host.SetWallpaper(Wallpaper.Style.Stretched));
                    AddItem("Set as wallpaper (tiled)", sel, () => _host.SetWallpaper(Wallpaper.Style.Tiled));

                    if (!multi)
                    {
                        AddItem("Next image", _host.CanNavigate(true), () => _host.Navigate(true));
                        AddItem("Previous image", _host.CanNavigate(false), () => _host.Navigate(false));
                    }
                }
            }
            finally
            {
                _menu.ResumeLayout();
            }
        }

        void AddItem(string text, bool enabled, Action onClick)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled };
            // The context menu is recreated on every right-click
            // (Menu_Opening), so handing over the caller's lambda is fine -
            // nothing is attached twice.
            item.Click += (_, _) => onClick();
            _menu.Items.Add(item);
        }

        void AddDisplayItems(bool multiView)
        {
            // CheckOnClick flips the checkmark at once; the host toggles the real state, and the
            // menu closes explicitly because the Closing handler cancels item clicks.
            var showItem = new ToolStripMenuItem("Show") { Checked = _host.IsSlideShowActive, CheckOnClick = true };
            showItem.Click += (_, _) => { _host.ToggleSlideShow(); _menu.Close(); };
            _menu.Items.Add(showItem);

            var fullScreenItem = new ToolStripMenuItem("Full Screen") { Checked = _host.IsFullScreen, CheckOnClick = true };
            fullScreenItem.Click += (_, _) => { _host.ToggleFullScreen(); _menu.Close(); };
            _menu.Items.Add(fullScreenItem);

            var effectsItem = new ToolStripMenuItem("Slideshow drift (pictures without focus areas)") { Checked = _host.SlideShowEffects, CheckOnClick = true };
            effectsItem.Click += (_, _) => _host.ToggleSlideShowEffects();
            _menu.Items.Add(effectsItem);

            var transitionMenu = new ToolStripMenuItem("Slideshow transition");
            foreach (var kind in SlideTransitions.All)
            {
                // Only the current transition is checked. Because the menu stays open after a
                // click, the siblings are re-checked by hand so they behave like radio buttons.
                var item = new ToolStripMenuItem(SlideTransitions.DisplayName(kind)) { Checked = kind == _host.SlideShowTransition };
                item.Click += (_, _) =>
                {
                    _host.SetSlideShowTransition(kind);
                    foreach (ToolStripMenuItem sibling in transitionMenu.DropDownItems.OfType<ToolStripMenuItem>())
                    {
                        sibling.Checked = ReferenceEquals(sibling, item);
                    }
                };
                transitionMenu.DropDownItems.Add(item);
            }
            _menu.Items.Add(transitionMenu);
            _menu.Items.Add(new ToolStripSeparator());

            // In multi-view, zoom in lowers the trackbar value. It is enabled only above Minimum
            // when the menu opens; the menu stays open after a click, so the value also stops at
            // Minimum. Zoom out mirrors this at Maximum. The single view always allows both.
            var zoomInItem = new ToolStripMenuItem("Zoom in") { Enabled = !multiView || _multiViewZoomBar.Value > _multiViewZoomBar.Minimum };
            zoomInItem.Click += (_, _) =>
            {
                if (multiView)
                {
                    _multiViewZoomBar.Value = Math.Max(_multiViewZoomBar.Minimum, _multiViewZoomBar.Value - 1);
                }
                else
                {
                    _host.ZoomSingleView(true);
                }
            };
            _menu.Items.Add(zoomInItem);

            var zoomOutItem = new ToolStripMenuItem("Zoom out") { Enabled = !multiView || _multiViewZoomBar.Value < _multiViewZoomBar.Maximum };
            zoomOutItem.Click += (_, _) =>
            {
                if (multiView)
                {
                    _multiViewZoomBar.Value = Math.Min(_multiViewZoomBar.Maximum, _multiViewZoomBar.Value + 1);
                }
                else
                {
                    _host.ZoomSingleView(false);
                }
            };
            _menu.Items.Add(zoomOutItem);
            _menu.Items.Add(new ToolStripSeparator());

            if (!multiView && _host.FileCount > 0)
            {
                // The argument is the number of quarter turns passed to the host: 1, -1 or 2.
                AddItem("Rotate right (90°)", _host.CanRotate, () => _host.Rotate(1));
                AddItem("Rotate left (90°)", _host.CanRotate, () => _host.Rotate(-1));
                AddItem("Rotate 180°", _host.CanRotate, () => _host.Rotate(2));

                _menu.Items.Add(new ToolStripSeparator());

                // Kept enabled while editing, so the same entry can also end focus editing.
                var editItem = new ToolStripMenuItem("Set focus areas for the slideshow") { Checked = _host.IsFocusEditing, Enabled = _host.CanEditFocus || _host.IsFocusEditing };
                editItem.Click += (_, _) => { _host.ToggleFocusEdit(); _menu.Close(); };
                _menu.Items.Add(editItem);

                // The count is shown only when there are areas. Clearing is disabled while
                // editing, so the areas being edited are not removed.
                AddItem(_host.FocusCount > 0 ? $"Clear focus areas ({_host.FocusCount})" : "Clear focus areas", _host.FocusCount > 0 && !_host.IsFocusEditing, _host.ClearFocus);

                AddItem(_host.IsPreviewing ? "Stop preview" : "Preview the slideshow for this picture", _host.CanPreviewFocus || _host.IsPreviewing, _host.TogglePreview);

                _menu.Items.Add(new ToolStripSeparator());
            }
        }
    }
}
