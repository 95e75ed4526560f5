/*
 * Ties background update checks to the main window. Start waits for the first idle moment with a
 * created form handle. It then adds the system-menu entry, shows any notice left from the last
 * install, and starts a timer that fires after 20 seconds and then every 6 hours. Background and
 * manual checks share the _busy flag, and both lead to OfferAsync. OfferAsync shows a task dialog,
 * downloads the package with the window disabled, and exits the application once installation has
 * started. Every entry point runs on the UI thread: Idle, the Windows Forms timer and WndProc.
 */
namespace MediaTagger.Services;

/// <summary>
/// Checks for updates in the background and still lets the program start right away.
/// </summary>
internal static class UpdateCoordinator
{
	/// <summary>
	/// Command id of the menu item. Its low four bits are zero, which the masked comparison in
	/// WndProc relies on.
	/// </summary>
	private const int MenuCheckForUpdates = 0xB0;

	private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(20);

	// A program nobody restarts still hears about a release eventually.
	private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

	private static readonly UpdateService Service = new();
	private static Form? _form;
	private static SystemMenuHook? _hook;
	private static System.Windows.Forms.Timer? _timer;

	/// <summary>
	/// The version the user declined. Kept only until the program is closed, so the offer does
	/// not come back with every background check.
	/// </summary>
	private static string? _declinedVersion;

	/// <summary>
	/// Set for the whole check, including any offer dialog and download, so a second check is
	/// skipped rather than run alongside.
	/// </summary>
	private static bool _busy;

	/// <summary>
	/// Call once. Everything happens inside Windows' own message pump, after the main
	/// window has been shown.
	/// </summary>
	public static void Start()
	{
		// Idle can fire before the main window has a handle, so the handler stays subscribed until
		// it finds one.
		Application.Idle += OnFirstIdle;
	}

	private static void OnFirstIdle(object? sender, EventArgs e)
	{
		// The first open form is taken as the main window.
		var form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
		if (form == null || !form.IsHandleCreated)
			return;

		// Unsubscribing here means the rest of the setup runs only once.
		Application.Idle -= OnFirstIdle;
		_form = form;

		_hook = new SystemMenuHook(form, () => _ = CheckManuallyAsync());

		// The previous session may have ended in an installation that failed.
		var pendingNotice = UpdateService.ReportLastResult();
		if (pendingNotice != null)
			MessageBox.Show(form, pendingNotice, "MediaTagger update", MessageBoxButtons.OK, MessageBoxIcon.Warning);

		_timer = new System.Windows.Forms.Timer { Interval = (int)FirstCheckDelay.TotalMilliseconds };
		_timer.Tick += (_, _) =>
		{
			// After the first check, check again only every few hours.
			_timer.Interval = (int)CheckInterval.TotalMilliseconds;
			_ = CheckInBackgroundAsync();
		};
		_timer.Start();
	}

	private static async Task CheckInBackgroundAsync()
	{
		// The check is skipped while another check or offer is running, or once the window is
		// gone.
		if (_busy || _form == null || _form.IsDisposed)
			return;

		_busy = true;
		try
		{
			var result = await Service.CheckAsync(CancellationToken.None);
			// Comparing the three-part string means declining one version silences only that
			// version; a newer one is offered again. Up-to-date and failed results stay silent in
			// the background.
			if (result.Status == UpdateStatus.Available && result.Latest != null
				&& result.Latest.ToString(3) != _declinedVersion)
				await OfferAsync(result);
		}
		finally
		{
			// The finally block clears the flag even if CheckAsync throws, so later checks are not
			// blocked for good.
			_busy = false;
		}
	}

	private static async Task CheckManuallyAsync()
	{
		if (_busy || _form == null || _form.IsDisposed)
			return;

		_busy = true;
		try
		{
			var previous = _form.Cursor;
			_form.Cursor = Cursors.WaitCursor;
			UpdateCheckResult result;
			try
			{
				result = await Service.CheckAsync(CancellationToken.None);
			}
			finally
			{
				// The cursor is restored before any dialog appears.
				_form.Cursor = previous;
			}

			switch (result.Status)
			{
				case UpdateStatus.UpToDate:
					MessageBox.Show(_form, result.Message, "MediaTagger update", MessageBoxButtons.OK, MessageBoxIcon.Information);
					return;
				case UpdateStatus.Available:
					// A manual check offers the update even if the same version was declined
					// earlier, because _declinedVersion is not checked here.
					await OfferAsync(result);
					return;
				default:
					MessageBox.Show(_form,
						"The update check failed:\n\n" + result.Message + "\n\nDetails are written to:\n" + AppLog.LogDirectory,
						"MediaTagger update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
			}
		}
		finally
		{
			_busy = false;
		}
	}

	private static async Task OfferAsync(UpdateCheckResult update)
	{
		if (_form == null || update.Latest == null)
			return;

		// Without an install root, the install button is not added, so "Later" is the only choice.
		bool canInstall = UpdateService.InstallRoot() != null;

		var install = new TaskDialogButton("Install now and restart", enabled: true, allowCloseDialog: true);
		var later = new TaskDialogButton("Later", enabled: true, allowCloseDialog: true);

		var page = new TaskDialogPage
		{
			Caption = "MediaTagger update",
			Heading = $"Version {update.Latest.ToString(3)} is available",
			Text = $"You are running version {AppVersion.Current.ToString(3)}."
				+ (string.IsNullOrWhiteSpace(update.Manifest?.Notes) ? "" : "\n\n" + update.Manifest!.Notes)
				+ (canInstall
					? "\n\nMediaTagger will close, install the update and start again. Your settings are kept."
					: "\n\nThis copy cannot update itself (its folder is not writable)."),
			Icon = TaskDialogIcon.Information,
			AllowCancel = true
		};

		if (canInstall)
			page.Buttons.Add(install);

		page.Buttons.Add(later);
		page.DefaultButton = canInstall ? install : later;

		// Any result other than install counts as declining: "Later", closing the dialog, or
		// cancelling (allowed by AllowCancel).
		if (TaskDialog.ShowDialog(_form, page, TaskDialogStartupLocation.CenterOwner) != install)
		{
			_declinedVersion = update.Latest.ToString(3);
			return;
		}

		// The main window stays disabled while the package is downloaded.
		var progressDialog = new DownloadProgressForm("Downloading version " + update.Latest.ToString(3) + " ...");
		progressDialog.Show(_form);
		// The progress dialog is shown first, owned by the form, and the form is re-enabled in the
		// finally block whether or not the install throws.
		_form.Enabled = false;

		string? error;
		try
		{
			error = await Service.StartInstallAsync(update, progressDialog.Progress, CancellationToken.None);
		}
		finally
		{
			_form.Enabled = true;
			progressDialog.Close();
		}

		// A null error means the installer has started.
		if (error == null)
		{
			// The installer replaces the program's files, so this session has to end.
			AppLog.Info("Closing for update.");
			Application.Exit();
			return;
		}

		MessageBox.Show(_form,
			"The update could not be installed:\n\n" + error + "\n\nDetails are written to:\n" + AppLog.LogDirectory,
			"MediaTagger update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
	}

	/// <summary>
	/// Puts "Check for updates..." into the window's own system menu (the bar with the icon in the corner), which exists
	/// regardless of whether the form has a menu bar.
	/// </summary>
	private sealed class SystemMenuHook : NativeWindow
	{
		/// <summary>
		/// Subclasses the form's own window through NativeWindow, so system-menu commands reach
		/// WndProc before the form's handling.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern IntPtr GetSystemMenu(IntPtr hWnd, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] bool bRevert);

		[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
		private static extern bool AppendMenu(IntPtr hMenu, uint uFlags, UIntPtr uIDNewItem, string? lpNewItem);

		private const int WM_SYSCOMMAND = 0x0112;
		private const uint MF_STRING = 0x0;
		private const uint MF_SEPARATOR = 0x800;
		private readonly Form _form;
		private readonly Action _onClick;

		public SystemMenuHook(Form form, Action onClick)
		{
			_form = form;
			_onClick = onClick;
			// A recreated handle has a fresh system menu, so Attach subclasses it again and
			// appends the items again.
			form.HandleCreated += (_, _) => Attach();
			form.HandleDestroyed += (_, _) => ReleaseHandle();
			Attach();
		}

		private void Attach()
		{
			if (!_form.IsHandleCreated)
				return;

			AssignHandle(_form.Handle);

			// Passing false returns the window's own system menu, which can then be changed.
			IntPtr menu;
			// Mono's user32 lacks the menu calls (EntryPointNotFound or DllNotFound, both
			// TypeLoadException): no menu item then, but the timed check and result report still run.
			try { menu = GetSystemMenu(_form.Handle, false); }
			catch (TypeLoadException) { return; }
			if (menu == IntPtr.Zero)
				return;

			AppendMenu(menu, MF_SEPARATOR, UIntPtr.Zero, null);
			AppendMenu(menu, MF_STRING, (UIntPtr)MenuCheckForUpdates,
				"Check for updates... (MediaTagger " + AppVersion.Current.ToString(3) + ")");
		}

		protected override void WndProc(ref Message m)
		{
			// Windows uses the low four bits of wParam in WM_SYSCOMMAND itself, so they are masked
			// off before the command id is compared.
			if (m.Msg == WM_SYSCOMMAND && ((int)m.WParam & 0xFFF0) == MenuCheckForUpdates)
			{
				_onClick();
				// Returning without calling base keeps this command from the default
				// system-command handling.
				return;
			}
			base.WndProc(ref m);
		}
	}

	[System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope",
		Justification = "The progress bar is disposed with the form, which does not happen before the dialog is closed.")]
	private sealed class DownloadProgressForm : Form
	{
		private readonly ProgressBar _bar = new() { Dock = DockStyle.Top, Height = 22, Maximum = 100 };
		public IProgress<int> Progress { get; }

		public DownloadProgressForm(string text)
		{
			Text = "MediaTagger update";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			ControlBox = false;
			ShowInTaskbar = false;
			ClientSize = new Size(380, 70);

			var label = new Label { Text = text, Dock = DockStyle.Top, Height = 32, Padding = new Padding(10, 10, 10, 0) };
			// Both controls are docked to the top. Windows Forms docks the last added control
			// first, so the label ends up above the bar.
			Controls.Add(_bar);
			Controls.Add(label);
			Padding = new Padding(10, 0, 10, 0);

			// Progress captures the UI thread's synchronization context when it is created, so
			// reports from the download run on the UI thread. The clamp avoids the
			// ArgumentOutOfRangeException a ProgressBar throws for values outside 0 to 100.
			Progress = new System.Progress<int>(p => _bar.Value = Math.Clamp(p, 0, 100));
		}
	}
}
