/*
 * Shows the files tagged on a ListView's items as a grid of PictureItemControl cells inside a
 * panel that has its own vertical scroll bar. The layout comes from a column count: cell width is
 * the usable width divided by the columns, and cell height is three quarters of that. Only the
 * rows around the scroll offset, plus buffer rows above and below, get controls, which are taken
 * from a reuse queue and returned to it. The scroll bar, mouse wheel, resizing, the zoom track bar
 * and the keyboard change either the offset or the column count, then call Rebuild or UpdateItems.
 * Selection is stored by full path and focus by list index, so both are independent of which cells
 * currently exist, while video cells are paused, muted and started through VideoHanding and a
 * shared overlay control panel.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using MediaTagger.Controls;
using MediaTagger.Properties;
using MediaTagger.Ui;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MediaTagger.Logic
{
	/// <summary>
	/// Implements IMediaPanel so that shared item and video code can drive it. Init must run after
	/// ListView is set, because Rebuild, WM_SIZE handling and the image pool accessors all need
	/// ImageControlsPool.
	/// </summary>
	public class VirtualScrollPanel : Panel, IMediaPanel
	{
		#region Properties

		/// <summary>
		/// Three pixels on each side, so ItemMarginH and ItemMarginV are both 6.
		/// </summary>
		public Padding DefaultMarginForItem { get; } = new(3);

		/// <summary>
		/// Each item's Tag is cast to FileInfo, and an item's position in Items is its grid index.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] public ListView? ListView { get; set; }

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public TrackBar? ZoomTrackBar
		{
			get => _zoomTrackBar;
			// Moves the ValueChanged subscription from the old bar to the new one, so only the
			// current bar drives the column count.
			set
			{
				if (_zoomTrackBar != null)
					_zoomTrackBar.ValueChanged -= ZoomBar_ValueChanged;
				_zoomTrackBar = value;
				if (_zoomTrackBar != null)
					_zoomTrackBar.ValueChanged += ZoomBar_ValueChanged;
			}
		}
		/// <summary>
		/// Created suspended in the constructor, and only UnPauseVideos clears the flag.
		/// </summary>
		public VideoHanding VideoHanding { get; private set; }
		internal VideoControlsPool? VideoControlsPool { get; private set; }
		internal ImageControlsPool? ImageControlsPool { get; private set; }
		public event EventHandler<ListViewItemSelectionChangedEventArgs>? ItemWasDoubleClicked;
		public event EventHandler<EventArgs>? ItemSelectionChanged;
		public event EventHandler<EventArgs>? DeleteItemsRequest;

		/// <summary>
		/// Sets the maximum column count, for example a usable width of 800 gives 800 / (150 + 6) =
		/// 5 columns.
		/// </summary>
		public const int MIN_ITEM_WIDTH = 150;

		/// <summary>
		/// Extra rows rendered above and below the visible area, so small scrolls reuse controls
		/// that are already placed.
		/// </summary>
		private const int BUFFER_ROWS = 2;
		private const double ASPECT = 0.75;
		private const int WM_MOUSEWHEEL = 0x020A;
		private const int WM_SIZE = 0x0005;
		private TrackBar? _zoomTrackBar;
		/// <summary>
		/// Starts at 3, but RecalcLayout clamps it to the columns that fit. _itemWidth and
		/// _itemHeight include the margins.
		/// </summary>
		private int _colCount = 3, _itemWidth, _itemHeight;
		private int _totalRows, _visibleRowCount, _scrollOffsetY, _firstRenderedRow;
		private VlcControlPanel? _overlayPanel;
		private PictureItemControl? _overlayItem;
		private readonly VScrollBar _vBar = new() { Dock = DockStyle.Right };
		/// <summary>
		/// Maps a list index to the control currently showing it. _pool holds hidden spare
		/// controls.
		/// </summary>
		private readonly Dictionary<int, PictureItemControl> _active = [];
		private readonly Queue<PictureItemControl> _pool = new();
		/// <summary>
		/// A value of -1 means no rows are rendered, so UpdateItems does no recycling.
		/// </summary>
		private int _lastRenderedRow = -1;
		/// <summary>
		/// Keyed by full path, ignoring case, so selection survives controls being recycled and
		/// scrolled out of view.
		/// </summary>
		private readonly Dictionary<string, FileInfo> _selected = new(StringComparer.OrdinalIgnoreCase);
		private int _focusedIndex = -1;
		/// <summary>
		/// For example, 3 visible rows and 3 columns give (3 + 1) * 3 = 12, capped by the processor
		/// count and never below 1.
		/// </summary>
		public int MaxVideoPlayingItems => Math.Max(1, Math.Min(Environment.ProcessorCount, (_visibleRowCount + 1) * _colCount));
		/// <summary>
		/// Counts rendered controls only, not the items in ListView.
		/// </summary>
		public bool HasItems => _active.Count > 0;
		public PictureItemControl? FocusedItem => _active.TryGetValue(_focusedIndex, out var c) ? c : null;
		public FileInfo? FocusedFileInfo => FileAt(_focusedIndex);
		public IReadOnlyList<FileInfo> SelectedFileInfos => [.. _selected.Values];
		/// <summary>
		/// Returns the first rendered cell of the row at the scroll offset, or null if that row has
		/// none.
		/// </summary>
		public PictureItemControl? FirstVisibleItem => ItemAtRow(RowAtOffset(_scrollOffsetY));
		public PictureItemControl? LastVisibleItem => ItemAtRow(RowAtOffset(_scrollOffsetY) + _visibleRowCount);
		public string ControlStateText => $"cols={_colCount} rows={_totalRows} rendered=[{_firstRenderedRow}..{_lastRenderedRow}] scrollY={_scrollOffsetY} active={_active.Count}";
		/// <summary>
		/// Reports the whole client area with no scroll origin. Child positions are computed from
		/// _scrollOffsetY instead.
		/// </summary>
		public override Rectangle DisplayRectangle => new(0, 0, ClientSize.Width, ClientSize.Height);

		protected override CreateParams CreateParams
		{
			get
			{
			  var cp = base.CreateParams;
				cp.Style &= ~0x00100000;
				cp.Style &= ~0x00200000;
				return cp;
			}
		}

		public VirtualScrollPanel()
		{
			AutoScroll = false;
			DoubleBuffered = true;
			ResizeRedraw = true;
			_vBar.Scroll += VBar_Scroll;
			Controls.Add(_vBar);
			VideoHanding = new VideoHanding(this) { IsSuspended = true };
			MouseClick += OnPanelClick;
		}

		/// <summary>
		/// Excludes the docked scroll bar and is never below 1, so the width divisions stay
		/// positive.
		/// </summary>
		private int UsableWidth =>
			Math.Max(1, Width - _vBar.Width);
		private int ItemMarginH => DefaultMarginForItem.Left + DefaultMarginForItem.Right;
		private int ItemMarginV => DefaultMarginForItem.Top + DefaultMarginForItem.Bottom;
		private int CellH => _itemHeight + ItemMarginV;

		private int MaxColCount =>
			Math.Max(1, UsableWidth / (MIN_ITEM_WIDTH + ItemMarginH));

		private Size ItemInnerSize =>
			new(Math.Max(1, _itemWidth - ItemMarginH),
				Math.Max(1, _itemHeight - ItemMarginV));

		/// <summary>
		/// For example, 3 visible rows and 3 columns give (3 + 4 + 2) * 3 = 27 pooled image or
		/// video controls.
		/// </summary>
		private int PoolSize =>
			(_visibleRowCount + BUFFER_ROWS * 2 + 2) * _colCount;

		private int RenderedRowCount => _visibleRowCount + BUFFER_ROWS * 2;

		private int TotalItemCount => ListView?.Items.Count ?? 0;
		private int TotalScrollHeight => _totalRows * CellH;
		private int RowY(int row) => row * CellH;
		/// <summary>
		/// Integer division maps a pixel offset to a row. The guard avoids dividing by zero before
		/// layout has run.
		/// </summary>
		private int RowAtOffset(int y) => CellH > 0 ? y / CellH : 0;
		private int ListIndex(int r, int c) => r * _colCount + c;
		/// <summary>
		/// The largest offset is the content height minus the panel height, and never negative.
		/// </summary>
		private int ClampScrollOffset(int v) => Clamp(v, 0, Math.Max(0, TotalScrollHeight - Height));
		private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

		/// <summary>
		/// The column pitch is _itemWidth, which includes the margins. Subtracting the scroll
		/// offset gives negative Y to rows above the view.
		/// </summary>
		private Point ItemLocation(int row, int col) => new(
				col * _itemWidth + DefaultMarginForItem.Left,
				RowY(row) + DefaultMarginForItem.Top - _scrollOffsetY);

		/// <summary>
		/// Same position as ItemLocation, but Y is pinned into 0..Height-1.
		/// </summary>
		private Point SafeItemLocation(int row, int col)
		{
			var x = col * _itemWidth + DefaultMarginForItem.Left;
			var y = RowY(row) + DefaultMarginForItem.Top - _scrollOffsetY;
			y = Math.Max(0, Math.Min(y, Math.Max(0, Height - 1)));
			return new Point(x, y);
		}

		/// <summary>
		/// Worked example: Width 816 and a 17 px bar give usable 799. With 3 columns, itemWidth is
		/// 266, itemHeight is 199 and CellH is 205. Height 600 gives 600 / 205 + 1 = 3 visible
		/// rows, and 100 items give ceil(100 / 3) = 34 rows.
		/// </summary>
		private void RecalcLayout()
		{
			_colCount = Clamp(_colCount, 1, MaxColCount);
			_itemWidth = UsableWidth / _colCount;
			_itemHeight = (int)(_itemWidth * ASPECT);
			_visibleRowCount = CellH <= 0 ? 1 : (Height / CellH) + 1;
			_totalRows = TotalItemCount == 0
				? 0
				: (TotalItemCount + _colCount - 1) / _colCount;
		}

		/// <summary>
		/// When all content fits, the bar is disabled and the offset resets to 0.
		/// </summary>
		private void ConfigureScrollBar()
		{
			var totalHeight = TotalScrollHeight;
			var visibleH = Math.Max(1, Height);
			if (totalHeight <= visibleH)
			{
				_vBar.Enabled = false;
				_vBar.Value = 0;
				_scrollOffsetY = 0;
				return;
			}

			var maxScroll = totalHeight - visibleH;
			_vBar.Minimum = 0;
			_vBar.SmallChange = Math.Max(1, CellH);
			_vBar.LargeChange = Math.Max(1, visibleH);
			// A WinForms scroll bar can only reach Maximum - LargeChange + 1, so this makes
			// maxScroll reachable. For example, a total of 6970 and Height 600 give maxScroll 6370
			// and Maximum 6969.
			_vBar.Maximum = maxScroll + _vBar.LargeChange - 1;
			_vBar.Value = Clamp(_scrollOffsetY, 0, maxScroll);
			_vBar.Enabled = true;
		}

		private void VBar_Scroll(object? sender, ScrollEventArgs e)
		{
			// Re-clamps the new value and returns early when nothing moved, so no re-render
			// happens.
			var v = ClampScrollOffset(e.NewValue);
			if (v == _scrollOffsetY) return;
			_scrollOffsetY = v;

			UpdateItems();
		}

		protected override void WndProc(ref Message m)
		{
			if (m.Msg == WM_MOUSEWHEEL)
			{
				// The wheel delta is the signed high word of WParam, and a negative value means
				// the wheel turned toward the user.
				int delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);

				// Ctrl+wheel zooms instead of scrolling: wheel down adds a column (smaller cells)
				// and wheel up removes one.
				if (ModifierKeys.HasFlag(Keys.Control))
				{
					SetVisibleItemsCountInRow(delta < 0 ? _colCount + 1 : _colCount - 1, delayCall: false);
					m.Result = IntPtr.Zero;
					return;
				}

				int lines = Math.Max(1, SystemInformation.MouseWheelScrollLines);
				// The step is at least 20 px per wheel line. For example, CellH 205 and 3 lines
				// give max(20, 20) * 3 = 60 px.
				int step = Math.Max(20, CellH / 10) * lines;
				var newOffset = ClampScrollOffset(_scrollOffsetY + (delta < 0 ? step : -step));
				if (newOffset != _scrollOffsetY)
				{
					_scrollOffsetY = newOffset;
					if (_vBar.Enabled)
						_vBar.Value = ClampScrollOffset(newOffset);
					UpdateItems();
				}
				// The wheel message is handled here and not passed to the base panel.
				m.Result = IntPtr.Zero;
			}
			else if (m.Msg == WM_SIZE)
			{
				// The base runs first so Width and Height already hold the new size. Layout only
				// happens once Init has created the pool and ListView is set.
				base.WndProc(ref m);
				if (ImageControlsPool != null && ListView != null)
				{
					// Videos are paused for the relayout and resumed afterwards, the same order
					// SetVisibleItemsCountInRow uses.
					PauseVideos();
					RecalcLayout();
					UpdatePoolSizes();
					_scrollOffsetY = ClampScrollOffset(_scrollOffsetY);
					ConfigureScrollBar();
					Rebuild();
					UnPauseVideos();
				}
			}
			else
			{
				base.WndProc(ref m);
			}
		}

		/// <summary>
		/// Creates the image pool sized from the current layout. With fillIfNeeded false the grid
		/// stays empty until ReFillItems is called.
		/// </summary>
		public void Init(bool fillIfNeeded)
		{
			RecalcLayout();
			ImageControlsPool = new ImageControlsPool(PoolSize, ItemInnerSize);
			ConfigureScrollBar();
			if (fillIfNeeded)
				Rebuild();

		}

		/// <summary>
		/// Only the first call creates the video pool. With rebuild false, existing cells are
		/// cleared instead of re-rendered.
		/// </summary>
		public void EnableVideo(bool rebuild)
		{
			if (VideoControlsPool != null) return;
			VideoControlsPool = new VideoControlsPool(PoolSize, ItemInnerSize);
			if(rebuild)
				Rebuild();
			else
			{
				if (HasItems)
					ClearItems();
			}
		}

		public void ReFillItems() => Rebuild();

		/// <summary>
		/// Resets selection, focus, video state, rendered cells and scroll. ListView's contents are
		/// left as they are, and _totalRows 0 makes ConfigureScrollBar disable the bar.
		/// </summary>
		public void ClearItems()
		{
			HideControlPanel();
			_selected.Clear();
			_focusedIndex = -1;
			VideoHanding.ClearState();
			ReturnAllToPool();
			_totalRows = 0;
			_scrollOffsetY = 0;
			_firstRenderedRow = 0;
			_lastRenderedRow = -1;
			ConfigureScrollBar();
		}

		/// <summary>
		/// Columns are clamped to 1..MaxColCount, for example 9 becomes 5 when only 5 fit. The call
		/// does nothing if the count is unchanged and layout has already run.
		/// </summary>
		public void SetVisibleItemsCountInRow(int cols, bool delayCall = true)
		{
			cols = Clamp(cols, 1, MaxColCount);
			if (cols == _colCount && _itemWidth > 0)
				return;

			PauseVideos();
			_colCount = cols;
			RecalcLayout();
			UpdatePoolSizes();
			_scrollOffsetY = ClampScrollOffset(_scrollOffsetY);
			ConfigureScrollBar();
			Rebuild();
			UnPauseVideos();
		}

		/// <summary>
		/// Calls CleanUp on the selected cells that are rendered, then raises the event. Selected
		/// files that are off screen exist only in _selected.
		/// </summary>
		public void TriggerDeleteRequest()
		{
			foreach (var pci in _active.Values.Where(x => x.IsSelected).ToArray())
				pci.CleanUp();
			DeleteItemsRequest?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// The image accessors use the null-forgiving operator, so they require Init first. The
		/// video accessors do nothing until EnableVideo.
		/// </summary>
		public VideoView? GetFreeVideoControl() => VideoControlsPool?.GetControl();
		public void FreeVideoControl(PictureItemControl c) => VideoControlsPool?.FreeControl(c.VlcControl!);
		public PictureBoxExif GetFreeImageControl() => ImageControlsPool!.GetControl();
		public void FreeImageControl(PictureItemControl c) => ImageControlsPool!.FreeControl(c.pictureBox!);
		public void PlayVideo(PictureItemControl item) => VideoHanding.AddVideo(item);

		public void PauseVideos()
		{
			VideoHanding.IsSuspended = true;
			VideoHanding.ClearState();
			foreach (var pci in _active.Values.Where(x => x.IsPlayingVideo).ToArray())
				pci.PauseVideo();
		}

		/// <summary>
		/// Queues a mute and zero volume on each video cell's player before unpausing it, then lets
		/// VideoHanding start the visible ones.
		/// </summary>
		public void UnPauseVideos()
		{
			VideoHanding.IsSuspended = false;
			foreach (var pci in _active.Values.Where(x => x.IsVideo).ToArray())
			{
				pci.VlcControl?.MediaPlayer?.RunQueued(mp =>
				{
					mp.Mute = true;
					mp.Volume = 0;
				});
				pci.UnpauseVideo();
			}
			VideoHanding.StartVisibleVideosIfNeeded(startMpCurrentIfNeeded: true);
		}

		/// <summary>
		/// Subscriptions must match DeregisterItemEvents. AcquireFromPool registers each new
		/// control once, and Dispose deregisters the active ones.
		/// </summary>
		public void RegisterItemEvents(PictureItemControl item)
		{
			item.WasDoubleClicked += Item_DoubleClicked;
			item.WasClicked += Item_Clicked;
			item.UserVisibleChanged += Item_UserVisibleChanged;
			item.WasMouseHover += Item_MouseHover;
			item.WasMouseEnter += Item_MouseEnter;
			item.WasMouseLeave += Item_MouseLeave;
		}

		public void DeregisterItemEvents(PictureItemControl item)
		{
			item.WasDoubleClicked -= Item_DoubleClicked;
			item.WasClicked -= Item_Clicked;
			item.UserVisibleChanged -= Item_UserVisibleChanged;
			item.WasMouseHover -= Item_MouseHover;
			item.WasMouseEnter -= Item_MouseEnter;
			item.WasMouseLeave -= Item_MouseLeave;
		}

		public void DoProcessKeyPreview(ref Message m, Keys keyData)
		{
			// Keys are ignored until some item has focus.
			if (_focusedIndex < 0) return;

			// Shift extends the selection
			var shift = keyData.HasFlag(Keys.Shift);
			// Shift is stripped so the switch matches plain keys, and it is passed to MoveFocus as
			// the extend flag.
			if (shift)
			{
				keyData &= ~Keys.Shift;
				// Shift alone is a dead key; clearing the ShiftKey bit would turn digits into other keys.
				if (keyData == Keys.ShiftKey) keyData = Keys.None;
			}

			// dead / undefined key
			if (keyData == 0) return;

			switch (keyData)
			{
				// Space toggles the focused item's selection.
				case Keys.Space:
					SetSelected(_focusedIndex, !IsSelectedIndex(_focusedIndex));
					ItemSelectionChanged?.Invoke(this, EventArgs.Empty);
					break;

				case Keys.Enter:
					RaiseDoubleClick(FocusedFileInfo);
					break;

				case Keys.Delete:
					TriggerDeleteRequest(); break;
				case Keys.Left:
					MoveFocus(-1, shift); break;
				case Keys.Right:
					MoveFocus(1, shift); break;
				case Keys.Up:
					// Up and Down move a whole row. MoveFocus clamps at the ends, so with 3
					// columns and focus 1, Up goes to 0.
					MoveFocus(-_colCount, shift); break;
				case Keys.Down:
					MoveFocus(_colCount, shift); break;
			}
		}
		
		#endregion

		#region Layout

		/// <summary>
		/// Discards every rendered cell and renders the current window from scratch.
		/// </summary>
		private void Rebuild()
		{
			if (ListView == null || ImageControlsPool == null) return;

			RecalcLayout();
			if (_itemWidth < 1) return;

			UpdatePoolSizes();
			ConfigureScrollBar();
			UpdateZoomBar();

			SuspendLayout();
			try
			{
				ReturnAllToPool();
				_firstRenderedRow = 0;
				// After ReturnAllToPool, -1 stops UpdateItems from recycling rows by stale
				// indices.
				_lastRenderedRow = -1;
				UpdateItems();
				UpdateOverlayPosition();
			}
			finally { ResumeLayout(); }
		}

		/// <summary>
		/// Computes the rendered row window and renders it. For example, offset 1000 and CellH 205
		/// give row 4, which starts the window at row 2. With 7 rendered rows, rows 2..8 are drawn,
		/// clamped to the last row.
		/// </summary>
		private void UpdateItems()
		{
			if (ListView == null || _itemWidth < 1 || _itemHeight < 1) return;

			var newFromRow = Clamp(RowAtOffset(_scrollOffsetY) - BUFFER_ROWS, 0, Math.Max(0, _totalRows - 1));
			// With no rows, Clamp(v, 0, -1) returns -1, so the render loop runs zero times.
			var newToRow = Clamp(newFromRow + RenderedRowCount - 1, 0, _totalRows - 1);
			var oldFirst = _firstRenderedRow;
			var oldLast = _lastRenderedRow;

			SuspendLayout();
			try
			{
				// Only rows that leave the window are recycled. Rows that stay keep their controls
				// and are just repositioned in RenderRow.
				if (oldLast >= 0)
				{
					for (var r = oldFirst; r < newFromRow; r++) RecycleRow(r);
					for (var r = newToRow + 1; r <= oldLast; r++) RecycleRow(r);
				}

				_firstRenderedRow = newFromRow;
				_lastRenderedRow = newToRow;

				for (var r = newFromRow; r <= newToRow; r++)
					RenderRow(r);

				// Visibility is computed after every row is placed, and the overlay then follows
				// its item.
				UpdateVisibilityFlags();
				UpdateOverlayPosition();
			}
			finally
			{
				ResumeLayout();
			}

			Invalidate();
		}

		/// <summary>
		/// Reuses the existing control at an index when there is one. Otherwise it takes one from
		/// the pool and fills it.
		/// </summary>
		private void RenderRow(int row)
		{
			if (row < 0 || row >= _totalRows) return;

			for (var c = 0; c < _colCount; c++)
			{
				var idx = ListIndex(row, c);
				// The last row may be partial, so the loop stops at the item count.
				if (idx >= TotalItemCount) break;

				var loc = ItemLocation(row, c);
				if(_active.TryGetValue(idx, out var item))
				{
					if(item.Location != loc)
						item.Location = loc;
				}
				else
				{
					var pci = AcquireFromPool();
					var fi = (FileInfo)ListView!.Items[idx].Tag!;
					pci.CleanUp();
					// IndexOf reads the index back from Name.
					pci.Name = idx.ToString();
					pci.FileInfo = fi;
					// Selection and focus are restored from the panel's state, since the control
					// may have shown a different file.
					pci.IsSelected = _selected.ContainsKey(fi.FullName);
					pci.IsFocused = idx == _focusedIndex;
					pci.Size = ItemInnerSize;
					pci.Location = loc;
					_active[idx] = pci;
				}
			
			}
		}

		/// <summary>
		/// Indices with no active control are skipped, for example past the end of a partial last
		/// row.
		/// </summary>
		private void RecycleRow(int row)
		{
			for (var c = 0; c < _colCount; c++)
			{
				var idx = ListIndex(row, c);
				if (!_active.TryGetValue(idx, out var pci)) continue;
				pci.UpdateUserVisibleProperties(false);
				pci.CleanUp();
				pci.Visible = false;
				_active.Remove(idx);
				_pool.Enqueue(pci);
			}
		}

		private void ReturnAllToPool()
		{
			// The snapshot is taken first so _active can be cleared before the controls are
			// returned.
			var snapshot = _active.Values.ToArray();
			_active.Clear();
			foreach (var pci in snapshot)
			{
				pci.UpdateUserVisibleProperties(false);
				pci.CleanUp();
				pci.Visible = false;
				_pool.Enqueue(pci);
			}
		}

		/// <summary>
		/// A cell counts as visible if its row's span overlaps [offset, offset + Height). For
		/// example, offset 300 and CellH 205 hide row 0 (0..205) and show row 1 (205..410).
		/// </summary>
		private void UpdateVisibilityFlags()
		{
			var vt = _scrollOffsetY; var vb = _scrollOffsetY + Height;
			foreach (var kv in _active.ToArray())
			{
				var row = kv.Key / _colCount; var ry = RowY(row);
				var vis = ry + CellH > vt && ry < vb;
				var pci = kv.Value; pci.Visible = vis; pci.UpdateUserVisibleProperties(vis);
			}
		}

		/// <summary>
		/// Disposed controls are dropped from the queue. A new control gets events and skin, is
		/// hidden and is added to Controls once.
		/// </summary>
		private PictureItemControl AcquireFromPool()
		{
			while (_pool.Count > 0)
			{
				var p = _pool.Dequeue();
				if (!p.IsDisposed) return p;
			}
			var np = new PictureItemControl();
			RegisterItemEvents(np);
			Skin.Apply(np);
			np.Visible = false;
			Controls.Add(np);
			return np;
		}

		/// <summary>
		/// Both pools get the new inner size and the new count.
		/// </summary>
		private void UpdatePoolSizes()
		{
			if (ImageControlsPool == null) return;
			var sz = ItemInnerSize;
			ImageControlsPool.ControlSize = sz;
			ImageControlsPool.UpdateControlsCount(PoolSize);
			if (VideoControlsPool != null)
			{
				VideoControlsPool.ControlSize = sz;
				VideoControlsPool.UpdateControlsCount(PoolSize);
			}
		}

		/// <summary>
		/// The handler is detached while Maximum and Value are set, so Rebuild does not trigger
		/// SetVisibleItemsCountInRow again.
		/// </summary>
		private void UpdateZoomBar()
		{
			if (_zoomTrackBar == null) return;
			_zoomTrackBar.ValueChanged -= ZoomBar_ValueChanged;
			var maxCount = Math.Max(1, MaxColCount);
			_zoomTrackBar.Maximum = maxCount;
			_zoomTrackBar.Value = Clamp(_colCount, 1, maxCount);
			_zoomTrackBar.ValueChanged += ZoomBar_ValueChanged;
		}

		private void ZoomBar_ValueChanged(object? sender, EventArgs e) =>
			SetVisibleItemsCountInRow(_zoomTrackBar?.Value ?? _colCount, delayCall: false);

		/// <summary>
		/// A click on the empty panel clears all selection and focus. SetFocusIndex(-1) does not
		/// scroll.
		/// </summary>
		private void OnPanelClick(object? sender, MouseEventArgs e)
		{
			_selected.Clear();
			foreach (var pci in _active.Values.ToArray())
			{
				if (pci.IsSelected)
					pci.IsSelected = false;
			}
			SetFocusIndex(-1);
			ItemSelectionChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// The control's current IsSelected is the state to apply. With Shift held and an existing
		/// focus, it is applied to the inclusive range, for example focus 2 and click 6 set indices
		/// 2..6.
		/// </summary>
		private void Item_Clicked(object? sender, EventArgs e)
		{
			var pci = (PictureItemControl)sender!;
			var idx = IndexOf(pci);
			if (idx < 0) return;

			var selected = pci.IsSelected;
			if (_focusedIndex >= 0 && ModifierKeys.HasFlag(Keys.Shift))
				for (var i = Math.Min(_focusedIndex, idx); i <= Math.Max(_focusedIndex, idx); i++)
					SetSelected(i, selected);
			else
				SetSelected(idx, selected);

			SetFocusIndex(idx);
			ItemSelectionChanged?.Invoke(this, EventArgs.Empty);

		}

		/// <summary>
		/// Focus moves to the cell before the open request is raised.
		/// </summary>
		private void Item_DoubleClicked(object? sender, EventArgs e)
		{
			var pci = (PictureItemControl)sender!;
			var idx = IndexOf(pci);
			if (idx >= 0)
				SetFocusIndex(idx);
			RaiseDoubleClick(pci.FileInfo);
		}

		/// <summary>
		/// Finds the ListViewItem by full path, ignoring case, with a linear scan, and raises the
		/// event with its index. It does nothing without subscribers.
		/// </summary>
		private void RaiseDoubleClick(FileInfo? file)
		{
			if (file == null || ItemWasDoubleClicked == null || ListView == null)
				return;
			foreach (ListViewItem lvi in ListView.Items)
			{
				if (((FileInfo)lvi.Tag!).FullName.Equals(file.FullName, StringComparison.OrdinalIgnoreCase))
				{
					ItemWasDoubleClicked(this, new ListViewItemSelectionChangedEventArgs(lvi, lvi.Index, true));
					break;
				}
			}
		}

		/// <summary>
		/// Video cells join VideoHanding only when user-visible and either fully visible or more
		/// than half visible. Any other state removes them.
		/// </summary>
		private void Item_UserVisibleChanged(object? sender, EventArgs e)
		{
			var pci = (PictureItemControl)sender!;
			if (!pci.IsVideo) return;
			if (pci.IsUserVisible && (pci.VisibilityType == VisibilityType.Visible || pci.VisibilityType == VisibilityType.PartialVisibleMoreThenHalf))
				VideoHanding.AddVideo(pci);
			else VideoHanding.Remove(pci);
		}

		private void Item_MouseHover(object? sender, EventArgs e)
		{
			var pci = (PictureItemControl)sender!;
			if (pci.IsVideo)
				PositionControlPanelOverItem(pci);
		}

		/// <summary>
		/// Shows the overlay and starts muted playback, unless the item is already playing or
		/// PerformanceInfos reports busy resources.
		/// </summary>
		private void Item_MouseEnter(object? sender, EventArgs e)
		{
			var item = (PictureItemControl)sender!;
			if (!item.IsVideo) return;

			PositionControlPanelOverItem(item);

			if (item.IsPlayingVideo || PerformanceInfos.RessourcesAreBussy())
				return;

			item.AsyncExecuteOnMediaPlayer("Item_WasMouseEnter_ToPlay", (mp, _) =>
			{
				if (mp.IsPlaying) return;

				if (!mp.HasMedia())
					mp.SetMedia(FormMain.LibVlc, new Uri(item.FileInfo!.FullName), ":input-repeat=65535 :aout=directsound");
				mp.Mute = true;
				mp.Volume = 0;
				mp.Play();
			});
		}

		/// <summary>
		/// The overlay stays open while the cursor is over the overlay itself or still inside the
		/// item's bounds.
		/// </summary>
		private void Item_MouseLeave(object? sender, EventArgs e)
		{
			var panelCursor = PointToClient(Cursor.Position);
			if (_overlayPanel is { Visible: true } && _overlayPanel.Bounds.Contains(panelCursor))
				return;
			if (_overlayItem != null && _overlayItem.Bounds.Contains(panelCursor))
				return;
			HideControlPanel();
		}

		/// <summary>
		/// Created once and only when the panel is hosted in FormMain, otherwise null. Reflection
		/// sets DoubleBuffered because that property is protected on Control.
		/// </summary>
		private VlcControlPanel? EnsureOverlayPanel()
		{
			if (_overlayPanel != null) return _overlayPanel;

			var form = FindForm() as FormMain;
			if (form == null) return null;

			_overlayPanel = new VlcControlPanel
			{
				Dock = DockStyle.None,
				Visible = false,
				MainForm = form,
				IsMuteControl = true,
				PlayNextVideoOnEndReached = false
			};
			typeof(Control)
				.GetProperty("DoubleBuffered",
							 System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
				?.SetValue(_overlayPanel, true);
			Controls.Add(_overlayPanel);
			_overlayPanel.BringToFront();
			_overlayPanel.MouseLeave += OverlayPanel_MouseLeave;
			return _overlayPanel;
		}

		/// <summary>
		/// Returns early when the overlay is already showing for the same item.
		/// </summary>
		private void PositionControlPanelOverItem(PictureItemControl item)
		{
			if (item == null ||
			   (item == _overlayItem && _overlayPanel?.Visible == true))
				return;

			var cp = EnsureOverlayPanel();
			if (cp == null) return;

			cp.ItemControl = item;
			_overlayItem = item;
			cp.Visible = true;
			cp.BringToFront();
			UpdateOverlayPosition();
			cp.Invalidate(invalidateChildren: true);  // Force immediate redraw
		}

		private void HideControlPanel()
		{
			if (_overlayPanel == null) return;
			_overlayPanel.Visible = false;
			_overlayPanel.ItemControl = null;
			_overlayItem = null;
		}

		/// <summary>
		/// Pins the overlay's bottom edge to the item's bottom edge at the item's width, keeping
		/// the overlay's own height. It is also called after scrolling so the overlay follows.
		/// </summary>
		private void UpdateOverlayPosition()
		{
			if (_overlayPanel == null || _overlayItem == null || !_overlayPanel.Visible) return;
			
			var h = _overlayPanel.Height;
			var loc = _overlayItem.Location;
			_overlayPanel.SetBounds(loc.X, 
				loc.Y + _overlayItem.Height - h, 
				_overlayItem.Width,
				h);
			_overlayPanel.Invalidate(invalidateChildren: true);
		}

		private void OverlayPanel_MouseLeave(object? sender, EventArgs e)
		{
			var panelCursor = PointToClient(Cursor.Position);
			if (_overlayItem != null && _overlayItem.Bounds.Contains(panelCursor))
				return; 
			HideControlPanel();
		}

		#endregion Layout

		#region Selection & Focus

		/// <summary>
		/// Returns null for an index out of range or for a Tag that is not a FileInfo.
		/// </summary>
		private FileInfo? FileAt(int index)
		{
			if (ListView == null || index < 0 || index >= ListView.Items.Count) return null;
			return ListView.Items[index].Tag as FileInfo;
		}

		private bool IsSelectedIndex(int index)
		{
			var fi = FileAt(index);
			return fi != null && _selected.ContainsKey(fi.FullName);
		}

		private void SetSelected(int index, bool selected)
		{
			var fi = FileAt(index);
			if (fi == null) return;
			if (selected) _selected[fi.FullName] = fi;
			else _selected.Remove(fi.FullName);

			if (_active.TryGetValue(index, out var pci))
				pci.IsSelected = selected;
		}

		/// <summary>
		/// Clears the old focus flag, sets the new one, scrolls unless told not to, and takes input
		/// focus for the panel.
		/// </summary>
		private void SetFocusIndex(int index, bool scrollIntoView = true)
		{
			if (_active.TryGetValue(_focusedIndex, out var old)) old.IsFocused = false;
			_focusedIndex = index;
			if (_active.TryGetValue(index, out var nw)) nw.IsFocused = true;
			if (index >= 0 && scrollIntoView) ScrollItemIntoView(index);
			Select();
		}

		/// <summary>
		/// Replaces the selection and finds the focus index by path. It updates the rendered cells
		/// and scrolls to the focus, but raises no ItemSelectionChanged.
		/// </summary>
		public void SetSelection(IEnumerable<FileInfo> files, FileInfo? focus)
		{
			_selected.Clear();
			foreach (var f in files) _selected[f.FullName] = f;

			_focusedIndex = -1;
			if (focus != null && ListView != null)
			{
				for (var i = 0; i < ListView.Items.Count; i++)
				{
					var fi = ListView.Items[i].Tag as FileInfo;
					if (fi != null && fi.FullName.Equals(focus.FullName, StringComparison.OrdinalIgnoreCase))
					{ _focusedIndex = i; break; }
				}
			}

			foreach (var kv in _active.ToArray())
			{
				kv.Value.IsSelected = IsSelectedIndex(kv.Key);
				kv.Value.IsFocused = kv.Key == _focusedIndex;
			}

			if (_focusedIndex >= 0) ScrollItemIntoView(_focusedIndex);
		}

		/// <summary>
		/// Scrolls as little as needed. A row above the view aligns to the top, and a row below
		/// aligns to the bottom: for example CellH 205, Height 600, offset 0 and index 9 with 3
		/// columns give row 3 (615..820), so the offset becomes 220.
		/// </summary>
		private void ScrollItemIntoView(int lvIdx)
		{
			if (lvIdx < 0 || CellH < 1) return;
			var row = lvIdx / _colCount; var ry = RowY(row); var by = ry + CellH;
			var newOff = _scrollOffsetY;
			if (ry < _scrollOffsetY) newOff = ry;
			else if (by > _scrollOffsetY + Height) newOff = by - Height;
			if (ClampScrollOffset(newOff) == _scrollOffsetY) return;
			_scrollOffsetY = ClampScrollOffset(newOff);
			if (_vBar.Enabled) _vBar.Value = ClampScrollOffset(_scrollOffsetY);
			UpdateItems();
		}

		/// <summary>
		/// With extendSelection, the old item's selection state is copied to every index from the
		/// old one to the new one inclusive.
		/// </summary>
		private void MoveFocus(int delta, bool extendSelection)
		{
			if (_focusedIndex < 0) return;

			var oldIdx = _focusedIndex;
			var newIdx = Clamp(oldIdx + delta, 0, TotalItemCount - 1);
			if (newIdx == oldIdx) return;

			if (extendSelection)
			{
				var state = IsSelectedIndex(oldIdx);
				for (var i = Math.Min(oldIdx, newIdx); i <= Math.Max(oldIdx, newIdx); i++)
					SetSelected(i, state);
			}

			SetFocusIndex(newIdx);
			if (extendSelection) ItemSelectionChanged?.Invoke(this, EventArgs.Empty);

		}

		#endregion

		#region Helpers

		/// <summary>
		/// Relies on RenderRow writing the list index into Name, and returns -1 if Name is not a
		/// number.
		/// </summary>
		private int IndexOf(PictureItemControl c) =>
			int.TryParse(c.Name, out var i) ? i : -1;

		/// <summary>
		/// Returns the first rendered cell in the row, or null.
		/// </summary>
		private PictureItemControl? ItemAtRow(int row)
		{
			for (var c = 0; c < _colCount; c++)
				if (_active.TryGetValue(ListIndex(row, c), out var pci))
					return pci;
			return null;
		}

		#endregion

		#region Dispose

		/// <summary>
		/// Detaches the panel's own handlers, then disposes the overlay, the active controls and
		/// the pooled controls.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				MouseClick -= OnPanelClick;
				_vBar.Scroll -= VBar_Scroll;
				_overlayPanel?.Dispose(); _overlayPanel = null;
				_overlayItem = null;

				foreach (var p in _active.Values.ToArray())
				{ DeregisterItemEvents(p); p.Dispose(); }
				_active.Clear();

				foreach (var p in _pool.ToArray()) p.Dispose();
				_pool.Clear();

			}
			base.Dispose(disposing);
		}
		/// <summary>
		/// Explicit interface members that forward to the inherited Panel members.
		/// </summary>
		VScrollProperties IMediaPanel.VerticalScroll => VerticalScroll;
		int IMediaPanel.Width => Width;
		int IMediaPanel.Height => Height;
		Padding IMediaPanel.Padding => Padding;
		Padding IMediaPanel.Margin => Margin;
		ControlCollection IMediaPanel.Controls => Controls;
		void IMediaPanel.SuspendLayout() => SuspendLayout();
		void IMediaPanel.ResumeLayout() => ResumeLayout();
		Control? IMediaPanel.GetChildAtPoint(Point pt) => GetChildAtPoint(pt);
		void IMediaPanel.ScrollControlIntoView(Control activeControl) => ScrollControlIntoView(activeControl);
		#endregion
	}
}
