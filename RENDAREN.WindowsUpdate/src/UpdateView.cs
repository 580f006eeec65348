/*
 * A WinForms control that searches for Windows updates through UpdateAgent, lists them, and lets
 * the user install, schedule or restart. It also shows details, install history and pending file
 * operations. The nullable `running` token source acts as a one-operation lock: each async action
 * returns early while it is set, sets it, calls SetBusy(true), and clears it again before
 * SetBusy(false). That order matters because UpdateButtons reads `running`. `rows`, keyed by
 * update id, is the model. Present rebuilds it from a SearchResult, ShowRows filters and sorts it
 * into the grid, and `last` keeps the latest result for summaries and for enabling the Microsoft
 * Update checkbox.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RENDAREN.SDK;
using RENDAREN.ExternalTools;
using RENDAREN.UI.WinForms;
using RENDAREN.Theming;

namespace RENDAREN.WindowsUpdate;

/// <summary>
/// IPaletteAware lets a host re-theme the control through ApplyPalette; the constructor applies the
/// active theme once.
/// </summary>
public class UpdateView : UserControl, IPaletteAware
{
	public UpdateView()
	{
		InitializeComponent();
		// The callback adds a fixed 360 logical units for the split area plus its margin and the
		// layout padding. To that it adds each other visible row: fixed rows count their set
		// height, and auto rows count the control's preferred height at the current width plus its
		// vertical margin.
		DpiLayout.PreserveContentHeight(this, layout, () =>
		{
			int height = this.LogicalToDeviceUnits(360)
				+ split.Margin.Vertical
				+ layout.Padding.Vertical;
			foreach (Control control in layout.Controls)
			{
				if (ReferenceEquals(control, split) || !control.Visible)
				{
					continue;
				}
				// Skips rows collapsed to zero height, as UseEmbeddedLayout does for the heading
				// row, so hidden chrome adds nothing.
				if (layout.RowStyles[layout.GetRow(control)].SizeType == SizeType.Absolute
					&& layout.RowStyles[layout.GetRow(control)].Height == 0)
				{
					continue;
				}
				height += layout.RowStyles[layout.GetRow(control)].SizeType == SizeType.Absolute
					? (int)Math.Ceiling(layout.RowStyles[layout.GetRow(control)].Height)
					: control.GetPreferredSize(new Size(Math.Max(1, layout.Width - control.Margin.Horizontal), 0)).Height
						+ control.Margin.Vertical;
			}
			return height;
		});
		split.SizeChanged += (_, _) => DpiLayout.FitSplitMinimums(split, 100, 240);
		pendingMoves.Text = Strings.PendingMoves_Action;
		// pendingMoves is built in its field initializer rather than in InitializeComponent, so it
		// is added to the toolbar here after the designer buttons. Resizing the split and
		// switching tabs both re-run FitPendingFileOperations.
		toolbar.Controls.Add(pendingMoves); split.SizeChanged += (_, _) => FitPendingFileOperations(); detailTabs.SelectedIndexChanged += (_, _) => FitPendingFileOperations();
		// In the designer the constructor stops here, so no handler that reaches UpdateAgent is
		// wired and no search runs on Load.
		if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) { return; }
		pendingMoves.Click += async (_, _) => await InspectPendingMovesAsync();
		foreach (var grid in new[] { updates, facts, history })
		{
			GridCopy.Attach(grid);
		}
		GridSorting.SetKey(history, nameof(HistoryEntry.DateText), nameof(HistoryEntry.Date));
		search.Click += async (_, _) => await SearchAsync(true);
		// Install-selected and prepare-restart take checked rows from `rows`, which includes
		// optional rows hidden from the grid. Install-all takes every non-optional row whether or
		// not it is checked.
		installSelected.Click += async (_, _) => await InstallAsync(rows.Values.Where(r => r.Selected).ToList(), false);
		installAll.Click += async (_, _) => await InstallAsync(rows.Values.Where(r => !r.Item.Optional).ToList());
		prepareRestart.Click += async (_, _) => await InstallAsync(rows.Values.Where(r => r.Selected).ToList(), true);
		planUpdates.Click += (_, _) => { using var dialog = new UpdateScheduleDialog([.. rows.Values.Where(r => r.Selected).Select(r => r.Item)]); dialog.ShowDialog(FindForm()); };
		// While installing, the summary says whether the current update finishes first or the
		// download stops. The button is then disabled, and the progress callback re-enables it
		// only while no cancellation has been requested.
		cancel.Click += (_, _) => { running?.Cancel(); if (IsInstalling) { summary.Text = installingCurrentUpdate ? Strings.Summary_Stopping : Strings.Summary_CancellingDownload; } cancel.Enabled = false; };
		restart.Click += (_, _) => Restart();
		showOptional.CheckedChanged += (_, _) => ShowRows();
		// showingState is true while ShowMicrosoftUpdate sets Checked itself, so only user clicks
		// reach SetMicrosoftUpdateAsync.
		microsoftUpdate.CheckedChanged += async (_, _) => { if (!showingState) { await SetMicrosoftUpdateAsync(microsoftUpdate.Checked); } };
		updates.CurrentCellChanged += (_, _) => ShowDetails();
		// Commits checkbox edits at once so CellValueChanged fires on the click and UpdateButtons
		// sees the new Selected value.
		updates.CurrentCellDirtyStateChanged += (_, _) => { if (updates.IsCurrentCellDirty) { updates.CommitEdit(DataGridViewDataErrorContexts.Commit); } };
		updates.CellValueChanged += (_, _) => UpdateButtons();
		// Collapses the selection when the description box gains focus so its text is not shown
		// fully selected.
		description.Enter += (_, _) => description.Select(description.SelectionStart, 0);
		// The first load uses cached results without an error dialog and loads history only after
		// that search finishes.
		Load += async (_, _) => { await SearchAsync(false, false); await LoadHistoryAsync(); };
		ApplyPalette(ThemeResolver.LoadActive());
	}

	/// <summary>Hides the heading for hosts that show their own title.</summary>
	public void UseEmbeddedLayout()
	{
		// Row 0 becomes a zero-height fixed row, which the content-height callback skips; the
		// status row switches from its fixed height to AutoSize so it grows with its text.
		layout.SuspendLayout();
		heading.Visible = false;
		layout.RowStyles[0].SizeType = SizeType.Absolute;
		layout.RowStyles[0].Height = 0F;
		status.AutoSize = true;
		layout.RowStyles[1].SizeType = SizeType.AutoSize;
		layout.ResumeLayout(true);
	}

	/// <summary>Searches the selected Windows Update source.</summary>
	public Task SearchAsync(bool online) => SearchAsync(online, showErrorDialog: true);

	/// <summary>
	/// With showErrorDialog false, failures put the full exception text in the description box
	/// instead of opening a dialog; this is the quiet mode used on first load.
	/// </summary>
	private async Task SearchAsync(bool online, bool showErrorDialog)
	{
		if (running is not null) {
			return;
		}
		// Online searches get 15 minutes and cached reads 2. A timeout arrives as
		// OperationCanceledException and is reported as a cancelled search.
		using var operation = new CancellationTokenSource(TimeSpan.FromMinutes(online ? 15 : 2));
		running = operation;
		SetBusy(true, true);
		summary.Text = online ? Strings.Summary_Searching : Strings.Summary_LoadingCached;
		try {
			var result = await UpdateAgent.SearchAsync(online, operation.Token);
			// Dispose cancels `running`, so a disposed control can resume here and must not touch
			// its controls.
			if (IsDisposed) {
				return;
			}
			Present(result);
			summary.Text = ResultSummary();
		}
		catch (OperationCanceledException) {
			if (!IsDisposed) {
				summary.Text = Strings.Summary_SearchCancelled;
			}
		}
		catch (Exception exception) {
			if (!IsDisposed) {
				summary.Text = Strings.Summary_SearchFailed;
				description.Text = showErrorDialog ? Strings.TechnicalDetails_Available : exception.ToString();
				if (showErrorDialog) {
					RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.WindowsUpdate", Strings.Summary_SearchFailed, exception);
				}
			}
		}
		finally {
			// Cleared before SetBusy(false) so UpdateButtons and CanChangeMicrosoftUpdate see the
			// view as idle.
			running = null;
			if (!IsDisposed) {
				SetBusy(false);
			}
		}
	}


	/// <summary>
	/// Uses the same lock as the other operations but with no timeout. The summary text from before
	/// the run is restored after success or cancellation.
	/// </summary>
	private async Task InspectPendingMovesAsync()
	{
		if (running is not null || IsDisposed)
		{
			return;
		}
		using var operation = new CancellationTokenSource();
		running = operation;
		SetBusy(true, true);
		var previousSummary = summary.Text;
		summary.Text = Strings.PendingMoves_Running;
		detailTabs.SelectedTab = pendingPage;
		try
		{
			if (!RendarenPermissions.Demand(FindForm() ?? (IWin32Window)this, "rendaren.external-tools.read", Strings.PendingMoves_Title))
			{
				summary.Text = Strings.PendingMoves_NotApproved;
				return;
			}
			// The token only stops the task if cancellation comes before it starts. A cancel
			// during the read is honoured by discarding the data in the check below.
			var data = await Task.Run(() => WindowsDiagnosticData.PendingFileOperations(), operation.Token);
			if (IsDisposed || operation.IsCancellationRequested)
			{
				if (!IsDisposed)
				{
					summary.Text = previousSummary;
				}
				return;
			}
			// A null capture is reported the same way as a refused permission.
			if (data is null)
			{
				summary.Text = Strings.PendingMoves_NotApproved;
				return;
			}
			PresentPendingFileOperations(data);
			if (!IsDisposed)
			{
				summary.Text = previousSummary;
			}
		}
		catch (OperationCanceledException)
		{
			if (!IsDisposed)
			{
				summary.Text = previousSummary;
			}
		}
		catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or InvalidOperationException or NotSupportedException or UnauthorizedAccessException or Win32Exception or System.Net.Http.HttpRequestException or System.Security.Cryptography.CryptographicException)
		{
			if (!IsDisposed)
			{
				summary.Text = Strings.PendingMoves_Failed;
				RendarenErrorDialog.Show(this, Strings.PendingMoves_Title, Strings.PendingMoves_Failed, exception);
			}
		}
		finally
		{
			// Clears the lock only if this operation still owns it.
			if (ReferenceEquals(running, operation))
			{
				running = null;
			}
			if (!IsDisposed)
			{
				SetBusy(false);
			}
		}
	}
	/// <summary>
	/// Fills the result table and a status line from the capture's source, local capture time and
	/// coverage. Selecting the pending tab raises SelectedIndexChanged when the tab actually
	/// changes, and that re-fits the splitter.
	/// </summary>
	internal void PresentPendingFileOperations(DiagnosticData captured)
	{
		RendarenDiagnosticResults.Present(pendingResults, captured);
		pendingStatus.Text = $"{captured.Source} · {captured.CapturedAtUtc.ToLocalTime():g} · {RendarenDiagnosticResults.CoverageLabel(captured.Coverage)}";
		pendingStatus.AccessibleDescription = Strings.PendingMoves_Description;
		detailTabs.SelectedTab = pendingPage;
	}


	/// <summary>
	/// Rebuilds `rows` from the new result, carrying Selected and Status over for ids that are
	/// still returned. For example, old rows A (checked) and B with new updates A and C give A
	/// still checked, a fresh C, and no B. A repeated id keeps the last update.
	/// </summary>
	internal void Present(SearchResult result)
	{
		last = result;
		var snapshots = new Dictionary<string, UpdateRow>(rows);
		rows.Clear();
		foreach (var update in result.Updates)
		{
			rows[update.Id] = snapshots.TryGetValue(update.Id, out var existing)
				? new UpdateRow(update) { Selected = existing.Selected, Status = existing.Status }
				: new UpdateRow(update);
		}
		ShowStatus(result.RebootRequired);
		ShowMicrosoftUpdate(result.MicrosoftUpdate);
		ShowRows();
	}

	/// <summary>
	/// If another operation holds the lock, the checkbox is reset to the last known state and
	/// nothing changes. The set itself cannot be cancelled, so SetBusy gets no cancel flag.
	/// </summary>
	private async Task SetMicrosoftUpdateAsync(bool enabled)
	{
		if (running is not null)
		{
			ShowMicrosoftUpdate(last?.MicrosoftUpdate);
			return;
		}
		using var operation = new CancellationTokenSource();
		running = operation;
		SetBusy(true);
		summary.Text = enabled ? Strings.Summary_MuRegistering : Strings.Summary_MuRemoving;
		try
		{
			await UpdateAgent.SetMicrosoftUpdateAsync(enabled);
		}
		catch (Exception exception)
		{
			if (IsDisposed)
			{
				return;
			}
			summary.Text = Strings.Summary_SettingNotChanged;
			RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.WindowsUpdate", Strings.Summary_SettingNotChanged, exception);
			// On failure the lock is released first, then the real setting is read again off the
			// UI thread so the checkbox matches the system instead of the click.
			running = null;
			SetBusy(false);
			var state = await Task.Run(UpdateAgent.GetMicrosoftUpdateState);
			if (!IsDisposed)
			{
				ShowMicrosoftUpdate(state);
			}
			return;
		}
		finally
		{
			// Releasing the lock here on the success path is what lets the SearchAsync call below
			// run; while `running` is set it returns at once.
			if (ReferenceEquals(running, operation))
			{
				running = null;
			}
		}
		if (IsDisposed)
		{
			return;
		}
		SetBusy(false);
		// A cached search refreshes `last` and the checkbox through Present; if enabling, a hint
		// to search online is appended afterwards.
		await SearchAsync(false);
		if (enabled && !IsDisposed)
		{
			summary.Text += " " + Strings.Summary_MuSearchNow;
		}
	}

	/// <summary>
	/// A null state shows the box unchecked. The note shows the managing owner if there is one, a
	/// needs-admin hint when not elevated, or nothing, and it is hidden when empty.
	/// </summary>
	private void ShowMicrosoftUpdate(MicrosoftUpdateState? state)
	{
		showingState = true;
		microsoftUpdate.Checked = state?.Enabled ?? false;
		showingState = false;
		managedNote.Text = state?.ManagedBy is string owner
			? string.Format(Strings.Mu_ManagedBy, owner)
			: UpdateAgent.IsElevated ? "" : Strings.Mu_NeedsAdmin;
		managedNote.Visible = managedNote.Text.Length > 0;
		microsoftUpdate.Enabled = CanChangeMicrosoftUpdate;
	}

	/// <summary>
	/// The `last is not null` test is needed because `last?.MicrosoftUpdate.ManagedBy is null` is
	/// also true when there is no result yet.
	/// </summary>
	private bool CanChangeMicrosoftUpdate => running is null && UpdateAgent.IsElevated && last?.MicrosoftUpdate.ManagedBy is null && last is not null;

	/// <summary>
	/// Example: five updates with two optional give normal = 3 and optional = 2. The optional
	/// sentence uses the hidden wording when showOptional is unchecked, and a cached result is
	/// wrapped with its local search time.
	/// </summary>
	private string ResultSummary()
	{
		if (last is null)
		{
			return Strings.Summary_Ready;
		}
		var normal = last.Updates.Count(static u => !u.Optional);
		var optional = last.Updates.Count - normal;
		var text = normal == 0 ? Strings.Summary_UpToDate : string.Format(Strings.Summary_Available, normal);
		if (optional > 0)
		{
			text += " " + string.Format(showOptional.Checked ? Strings.Summary_Optional : Strings.Summary_OptionalHidden, optional);
		}
		return last.Online ? text : string.Format(Strings.Summary_Cached, Local(last.LastSearch), text);
	}

	/// <summary>
	/// Checks run in order: lock, empty selection, permission, elevation, then a confirmation that
	/// warns about restarts if any update may reboot. Only after a Yes is the lock taken.
	/// </summary>
	private async Task InstallAsync(System.Collections.Generic.IReadOnlyList<UpdateRow> selection, bool prepareForNextRestart = false)
	{
		if (running is not null || selection.Count == 0)
		{
			return;
		}
		if (!RendarenPermissions.Demand(FindForm(), "windowsupdate.write", Strings.Install_Title))
		{
			return;
		}
		if (!UpdateAgent.IsElevated)
		{
			RendarenMessageBox.Show(FindForm(), Strings.Install_NeedsAdmin, Strings.Install_Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		var restart = selection.Any(r => r.Item.RebootBehavior != UpdateRebootBehavior.NeverReboots) ? "\r\n" + Strings.Install_MayRestart : "";
		var prepare = prepareForNextRestart ? string.Format(Strings.Prepare_Confirm, selection.Count) : string.Format(Strings.Install_Confirm, selection.Count);
		if (RendarenMessageBox.Show(FindForm(), prepare + restart, Strings.Install_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
		{
			return;
		}
		using var operation = new CancellationTokenSource();
		running = operation;
		IsInstalling = true;
		SetBusy(true, true);
		foreach (var row in selection) row.Status = Strings.Status_Pending;
		progress.Value = 0;
		progress.Visible = true;
		// Progress<T> created on the UI thread posts each report back to that thread, so the
		// lambda can update controls directly.
		var callback = new Progress<UpdateProgress>(p =>
		{
			if (IsDisposed)
			{
				return;
			}
			// p.Index is 1-based. An index outside the selection yields null, and that report
			// leaves every row status unchanged.
			var row = selection.ElementAtOrDefault(p.Index - 1);
			installingCurrentUpdate = p.Stage == "Installation";
			cancel.Text = installingCurrentUpdate ? Strings.Cancel_AfterCurrent : Strings.Cancel_Now;
			if (!operation.IsCancellationRequested)
			{
				cancel.Enabled = true;
			}
			var stage = p.Stage == "Download" ? Strings.Stage_Download : Strings.Stage_Installation;
			if (row is not null)
			{
				row.Status = $"{stage} {p.Percent} %";
			}
			// Each update is worth 200 points, 100 for download and 100 for install, and the sum
			// is divided by 2 × Count. With Count 2, Index 2, installing at 50 %, the value is
			// (200 + 100 + 50) / 4 = 87.
			progress.Value = Math.Clamp(((p.Index - 1) * 200 + (p.Stage == "Download" ? 0 : 100) + p.Percent) / (2 * p.Count), 0, 100);
			summary.Text = string.Format(Strings.Summary_Progress, p.Index, p.Count, stage, p.Percent, p.Title);
		});
		try
		{
			var result = await UpdateAgent.InstallAsync(selection.Select(static r => r.Item).ToList(), callback, operation.Token);
			if (IsDisposed)
			{
				return;
			}
			// Outcomes are matched to rows by id. Successful rows are unchecked so they are not
			// installed twice, and failed rows show the agent's result text.
			foreach (var outcome in result.Updates)
			{
				if (rows.TryGetValue(outcome.Id, out var row))
				{
					row.Status = outcome.Succeeded ? (outcome.RebootRequired ? Strings.Status_InstalledRestart : Strings.Status_Installed) : outcome.Result;
					if (outcome.Succeeded)
					{
						row.Selected = false;
					}
				}
			}
			var installed = result.Updates.Count(static u => u.Succeeded);
			summary.Text = string.Format(result.Cancelled ? Strings.Summary_InstalledStopped : Strings.Summary_Installed, installed, result.Updates.Count)
				+ (result.RebootRequired ? " " + Strings.Summary_RestartRequired : "");
			// The prepare-restart note is added only when the run was not cancelled and at least
			// one update succeeded.
			if (prepareForNextRestart && !result.Cancelled && installed > 0)
			{
				summary.Text += " " + (result.RebootRequired ? Strings.Prepare_Ready : Strings.Prepare_NoReboot);
			}
			ShowStatus(result.RebootRequired);
		}
		catch (Exception exception)
		{
			if (!IsDisposed)
			{
				summary.Text = Strings.Summary_InstallFailed;
				description.Text = Strings.TechnicalDetails_Available;
				RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.WindowsUpdate", Strings.Summary_InstallFailed, exception);
			}
		}
		finally
		{
			// State is reset whatever the outcome. History is reloaded after a failure as well,
			// but only while the control still exists.
			running = null;
			IsInstalling = false;
			installingCurrentUpdate = false;
			if (!IsDisposed)
			{
				progress.Visible = false;
				SetBusy(false);
			}
		}
		if (!IsDisposed)
		{
			await LoadHistoryAsync();
		}
	}

	/// <summary>
	/// Runs without taking the lock and without a token. A failure marks the tab and prepends a
	/// message to whatever the description already shows.
	/// </summary>
	private async Task LoadHistoryAsync()
	{
		try
		{
			var entries = await UpdateAgent.GetHistoryAsync(CancellationToken.None);
			if (IsDisposed)
			{
				return;
			}
			history.DataSource = new BindingList<HistoryEntry>(entries.ToList());
			historyPage.Text = string.Format(Strings.History_Count, entries.Count);
		}
		catch (Exception)
		{
			if (!IsDisposed)
			{
				historyPage.Text = Strings.History_Unavailable;
				description.Text = Strings.History_ReadFailed + Environment.NewLine + description.Text;
			}
		}
	}

	/// <summary>
	/// The confirmation defaults to No (Button2). Only InvalidOperationException from
	/// UpdateAgent.Restart is reported.
	/// </summary>
	private void Restart()
	{
		if (!RendarenPermissions.Demand(FindForm(), "windowsupdate.write", Strings.Restart_Title))
		{
			return;
		}
		if (RendarenMessageBox.Show(
			FindForm(),
			string.Format(Strings.Restart_Confirm, Environment.MachineName),
			Strings.Restart_Title,
			MessageBoxButtons.YesNo,
			MessageBoxIcon.Warning,
			MessageBoxDefaultButton.Button2) != DialogResult.Yes)
		{
			return;
		}
		try
		{
			UpdateAgent.Restart();
			summary.Text = Strings.Restart_Scheduled;
		}
		catch (InvalidOperationException exception)
		{
			RendarenErrorDialog.Show(FindForm(), Strings.Restart_Title, Strings.Restart_FailedUser, exception);
		}
	}

	private void ShowRows()
	{
		// Non-optional updates sort first, because false orders before true, and then by title.
		// Optional rows are included only when showOptional is checked.
		var visible = rows.Values
			.Where(r => showOptional.Checked || !r.Item.Optional)
			.OrderBy(r => r.Item.Optional)
			.ThenBy(r => r.Item.Title)
			.ToList();
		// A new BindingList replaces the grid's data, so the current row changes and ShowDetails
		// below is needed to refresh the detail pane.
		updates.DataSource = new BindingList<UpdateRow>(visible);
		// During an operation the summary is left alone so progress text is not overwritten.
		if (running is null)
		{
			summary.Text = ResultSummary();
		}
		ShowDetails();
		UpdateButtons();
	}

	private void ShowStatus(bool rebootRequired)
	{
		// The reboot panel follows the flag even with no result, while the status line needs
		// `last` for its source and times.
		rebootPanel.Visible = rebootRequired;
		if (last is null)
		{
			return;
		}
		status.Text = string.Format(Strings.Status_Source, last.Source, Local(last.LastSearch), Local(last.LastInstall))
			+ (UpdateAgent.IsElevated ? "" : "\r\n" + Strings.Status_SearchWithoutAdmin);
	}

	/// <summary>
	/// Facts with an empty value are skipped; for example, FormatSize returns an empty string for a
	/// size of 0 or less, so no download-size row appears.
	/// </summary>
	private void ShowDetails()
	{
		facts.Rows.Clear();
		if (updates.CurrentRow?.DataBoundItem is not UpdateRow row)
		{
			description.Clear();
			return;
		}
		var u = row.Item;
		foreach (var (name, value) in new[] {
			("KB", u.KB), (Strings.Fact_Classification, u.Classification), (Strings.Fact_Product, u.Product), (Strings.Fact_Type, u.Type),
			(Strings.Fact_Optional, u.Optional ? Strings.Yes : Strings.No), (Strings.Fact_Downloaded, u.Downloaded ? Strings.Yes : Strings.No),
			(Strings.Fact_Restart, u.RebootText), (Strings.Fact_Severity, u.Severity), (Strings.Fact_Released, u.Released?.ToLocalTime().ToString("d") ?? ""),
			(Strings.Fact_DownloadSize, FormatSize(u.MaxDownloadSize)), (Strings.Fact_UserInput, u.NeedsUserInput ? Strings.Fact_UserInputSkipped : Strings.No),
			(Strings.Fact_UpdateId, string.Format(Strings.Fact_UpdateIdValue, u.Id, u.Revision)) })
		{
			if (value.Length > 0)
			{
				facts.Rows.Add(name, value);
			}
		}
		description.Text = u.Title + "\r\n\r\n" + u.Description + (u.SupportUrl.Length > 0 ? "\r\n\r\n" + Strings.Details_MoreInformation + " " + u.SupportUrl : "");
		description.Select(0, 0);
	}

	private void SetBusy(bool busy, bool cancellable = false)
	{
		// SetBusy gates user actions; the Selected column turns read-only while busy so the
		// checked set cannot change during an install.
		search.Enabled = showOptional.Enabled = planUpdates.Enabled = !busy;
		// Cancel is enabled only when busy and the caller passes cancellable; its text is reset
		// from any after-current wording left by an install.
		cancel.Enabled = busy && cancellable;
		cancel.Text = Strings.Cancel_Now;
		updates.Columns["Selected"]!.ReadOnly = busy;
		microsoftUpdate.Enabled = !busy && CanChangeMicrosoftUpdate;
		pendingMoves.Enabled = !busy;
		UpdateButtons();
	}

	private void UpdateButtons()
	{
		var idle = running is null;
		// Both selection buttons need an idle view and at least one checked row, counting checked
		// rows hidden by the optional filter.
		var selected = idle && rows.Values.Any(static r => r.Selected);
		installSelected.Enabled = selected;
		prepareRestart.Enabled = selected;
		installAll.Enabled = idle && rows.Values.Any(static r => !r.Item.Optional);
	}

	public void ApplyPalette(ThemePalette palette)
	{
		void Apply(Control parent)
		{
			// Reads the surface and text fields, so they must be assigned before Apply(this) runs.
			parent.BackColor = surface;
			parent.ForeColor = text;
			foreach (Control child in parent.Controls)
			{
				Apply(child);
			}
		}

		surface = palette.Surface;
		text = palette.Text;
		var selection = palette.Selection;
		var border = palette.Border;
		var header = palette.Header;
		Apply(this);
		foreach (var grid in new[] { updates, facts, history })
		{
			grid.BackgroundColor = surface;
			// Header colours take effect only with visual styles disabled, so the flag is cleared
			// before they are set.
			grid.EnableHeadersVisualStyles = false;
			grid.GridColor = border;
			grid.DefaultCellStyle.BackColor = surface;
			grid.DefaultCellStyle.ForeColor = text;
			grid.DefaultCellStyle.SelectionBackColor = selection;
			grid.DefaultCellStyle.SelectionForeColor = text;
			grid.ColumnHeadersDefaultCellStyle.BackColor = header;
			grid.ColumnHeadersDefaultCellStyle.ForeColor = text;
			grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = header;
			grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = text;
		}
		rebootPanel.BackColor = rebootText.BackColor = selection;
		rebootText.ForeColor = text;
		foreach (var button in new[] { search, installSelected, installAll, prepareRestart, planUpdates, cancel, restart, pendingMoves })
		{
			// GridColor was just set to the palette border, so buttons share the grid border
			// colour.
			button.FlatAppearance.BorderColor = updates.GridColor;
		}
		detailTabs.Invalidate();
		pendingResults.ApplyPalette(palette);
	}

	/// <summary>Returns whether an update operation owns the view.</summary>
	public bool IsBusy => running is not null;

	/// <summary>Returns whether the view owns active update installation.</summary>
	public bool IsInstalling { get; private set; }

	/// <summary>Gets the current update records.</summary>
	public IReadOnlyCollection<UpdateRow> Rows => rows.Values;

	/// <summary>
	/// Null gives the localized unknown text; otherwise UTC is converted to local time in the short
	/// general format.
	/// </summary>
	private static string Local(DateTime? utc) => utc?.ToLocalTime().ToString("g") ?? Strings.Unknown;

	private static string FirstLine(string message) => message.Split('\n')[0].Trim();

	/// <summary>
	/// Below 1 GiB sizes are whole MB, and from there GB with one decimal: 52,428,800 bytes gives
	/// "50 MB" and 1,610,612,736 gives "1.5 GB".
	/// </summary>
	private static string FormatSize(long bytes) => bytes <= 0 ? "" :
		bytes < 1_073_741_824 ? $"{bytes / 1_048_576.0:N0} MB" : $"{bytes / 1_073_741_824.0:N1} GB";

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Cancelling lets pending operations end; their continuations check IsDisposed before
			// touching controls.
			running?.Cancel();
			components?.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Builds seven layout rows: heading, status, options, reboot panel, toolbar, a split that
	/// takes the remaining height, and the footer. The split holds the updates grid above tabs for
	/// details, history and pending operations, and localized texts come from resources.
	/// </summary>
	private void InitializeComponent()
	{
		var resources = new ComponentResourceManager(typeof(UpdateView));
		components = new Container();
		layout = new TableLayoutPanel();
		detailLayout = new TableLayoutPanel();
		footer = new TableLayoutPanel();
		toolbar = new FlowLayoutPanel();
		rebootPanel = new FlowLayoutPanel();
		optionsPanel = new FlowLayoutPanel();
		managedNote = new Label();
		microsoftUpdate = new CheckBox();
		heading = new Label();
		status = new Label();
		rebootText = new Label();
		summary = new Label();
		search = new RendarenButton();
		installSelected = new RendarenButton();
		installAll = new RendarenButton();
		prepareRestart = new RendarenButton();
		planUpdates = new RendarenButton();
		cancel = new RendarenButton();
		restart = new RendarenButton();
		showOptional = new CheckBox();
		split = new SplitContainer();
		updates = new DataGridView();
		facts = new DataGridView();
		history = new DataGridView();
		updateSelectedColumn = new DataGridViewCheckBoxColumn();
		updateTitleColumn = new DataGridViewTextBoxColumn();
		updateKbColumn = new DataGridViewTextBoxColumn();
		updateClassificationColumn = new DataGridViewTextBoxColumn();
		updateStatusColumn = new DataGridViewTextBoxColumn();
		updateRebootColumn = new DataGridViewTextBoxColumn();
		factNameColumn = new DataGridViewTextBoxColumn();
		factValueColumn = new DataGridViewTextBoxColumn();
		historyDateColumn = new DataGridViewTextBoxColumn();
		historyTitleColumn = new DataGridViewTextBoxColumn();
		historyOperationColumn = new DataGridViewTextBoxColumn();
		historyResultColumn = new DataGridViewTextBoxColumn();
		historyCodeColumn = new DataGridViewTextBoxColumn();
		detailTabs = new RendarenTabControl();
		detailsPage = new TabPage();
		historyPage = new TabPage();
		description = new TextBox();
		progress = new ProgressBar();
		pendingPage = new TabPage();
		pendingResults = new RendarenResultTable();
		pendingStatus = new Label();
		SuspendLayout();

		layout.Dock = DockStyle.Fill;
		layout.ColumnCount = 1;
		layout.RowCount = 7;
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));

		heading.Dock = DockStyle.Fill;
		resources.ApplyResources(heading, "heading");
		heading.Font = new Font("Segoe UI Semibold", 18F);
		heading.Padding = new Padding(8, 4, 0, 0);

		status.Dock = DockStyle.Fill;
		status.Padding = new Padding(10, 4, 8, 0);
		status.Name = "status";
		resources.ApplyResources(status, "status");

		optionsPanel.Dock = DockStyle.Fill;
		optionsPanel.AutoSize = true;
		optionsPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		optionsPanel.Padding = new Padding(6, 0, 0, 4);
		optionsPanel.Name = "optionsPanel";
		microsoftUpdate.Name = "microsoftUpdate";
		resources.ApplyResources(microsoftUpdate, "microsoftUpdate");
		microsoftUpdate.AutoSize = true;
		microsoftUpdate.Enabled = false;
		managedNote.AutoSize = true;
		managedNote.Margin = new Padding(8, 5, 0, 0);
		managedNote.Visible = false;
		optionsPanel.Controls.Add(microsoftUpdate);
		optionsPanel.Controls.Add(managedNote);

		rebootPanel.Dock = DockStyle.Fill;
		rebootPanel.AutoSize = true;
		rebootPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		rebootPanel.Padding = new Padding(6, 2, 0, 6);
		rebootPanel.Visible = false;
		rebootPanel.Name = "rebootPanel";
		rebootText.AutoSize = true;
		rebootText.Margin = new Padding(4, 9, 12, 0);
		resources.ApplyResources(rebootText, "rebootText");
		resources.ApplyResources(restart, "restart");
		restart.AutoSize = true;
		restart.Height = 32;
		restart.FlatStyle = FlatStyle.Flat;
		rebootPanel.Controls.Add(rebootText);
		rebootPanel.Controls.Add(restart);

		toolbar.Dock = DockStyle.Fill;
		toolbar.AutoSize = true;
		toolbar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		toolbar.Padding = new Padding(4);
		toolbar.WrapContents = true;
		resources.ApplyResources(search, "search");
		search.Size = new Size(170, 32);
		search.FlatStyle = FlatStyle.Flat;
		resources.ApplyResources(installSelected, "installSelected");
		installSelected.Size = new Size(190, 32);
		installSelected.FlatStyle = FlatStyle.Flat;
		installSelected.Enabled = false;
		resources.ApplyResources(installAll, "installAll");
		installAll.Size = new Size(140, 32);
		installAll.FlatStyle = FlatStyle.Flat;
		installAll.Enabled = false;
		prepareRestart.Name = "prepareRestart";
		prepareRestart.Text = Strings.Prepare_Button;
		prepareRestart.Size = new Size(230, 32);
		prepareRestart.FlatStyle = FlatStyle.Flat;
		prepareRestart.Enabled = false;
		planUpdates.Name = "planUpdates";
		planUpdates.Text = Strings.Plan_Button;
		planUpdates.Size = new Size(175, 32);
		planUpdates.FlatStyle = FlatStyle.Flat;
		resources.ApplyResources(cancel, "cancel");
		cancel.Size = new Size(100, 32);
		cancel.FlatStyle = FlatStyle.Flat;
		cancel.Enabled = false;
		resources.ApplyResources(showOptional, "showOptional");
		showOptional.AutoSize = true;
		toolbar.Controls.Add(search);
		toolbar.Controls.Add(installSelected);
		toolbar.Controls.Add(installAll);
		toolbar.Controls.Add(prepareRestart);
		toolbar.Controls.Add(planUpdates);
		toolbar.Controls.Add(cancel);
		showOptional.Margin = new Padding(16, 3, 0, 0);
		optionsPanel.Controls.Add(showOptional);

		split.Dock = DockStyle.Fill;
		split.Orientation = Orientation.Horizontal;
		split.Size = new Size(940, 440);
		split.SplitterDistance = 220;

		updates.Name = "updates";
		updates.Dock = DockStyle.Fill;
		updates.AllowUserToAddRows = false;
		updates.AllowUserToDeleteRows = false;
		updates.RowHeadersVisible = false;
		updates.AutoGenerateColumns = false;
		updates.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
		updates.MultiSelect = false;
		updates.BorderStyle = BorderStyle.None;
		updates.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
		updates.ShowCellToolTips = false;
		updateSelectedColumn.Name = "Selected";
		updateSelectedColumn.HeaderText = "";
		updateSelectedColumn.DataPropertyName = "Selected";
		updateSelectedColumn.FillWeight = 6F;
		updateTitleColumn.Name = "updateTitleColumn";
		resources.ApplyResources(updateTitleColumn, "updateTitleColumn");
		updateTitleColumn.DataPropertyName = "Title";
		updateTitleColumn.FillWeight = 100F;
		updateTitleColumn.ReadOnly = true;
		updateKbColumn.Name = "updateKbColumn";
		resources.ApplyResources(updateKbColumn, "updateKbColumn");
		updateKbColumn.DataPropertyName = "KB";
		updateKbColumn.FillWeight = 16F;
		updateKbColumn.ReadOnly = true;
		updateClassificationColumn.Name = "updateClassificationColumn";
		resources.ApplyResources(updateClassificationColumn, "updateClassificationColumn");
		updateClassificationColumn.DataPropertyName = "Classification";
		updateClassificationColumn.FillWeight = 30F;
		updateClassificationColumn.ReadOnly = true;
		updateStatusColumn.Name = "updateStatusColumn";
		resources.ApplyResources(updateStatusColumn, "updateStatusColumn");
		updateStatusColumn.DataPropertyName = "Status";
		updateStatusColumn.FillWeight = 34F;
		updateStatusColumn.ReadOnly = true;
		updateRebootColumn.Name = "updateRebootColumn";
		resources.ApplyResources(updateRebootColumn, "updateRebootColumn");
		updateRebootColumn.DataPropertyName = "Reboot";
		updateRebootColumn.FillWeight = 12F;
		updateRebootColumn.ReadOnly = true;
		updates.Columns.AddRange(new DataGridViewColumn[] { updateSelectedColumn, updateTitleColumn, updateKbColumn, updateClassificationColumn, updateStatusColumn, updateRebootColumn });
		updates.RowTemplate.Height = 30;
		split.Panel1.Controls.Add(updates);

		detailTabs.Dock = DockStyle.Fill;
		resources.ApplyResources(detailsPage, "detailsPage");
		resources.ApplyResources(historyPage, "historyPage");

		facts.Name = "facts";
		facts.Dock = DockStyle.Fill;
		facts.ReadOnly = true;
		facts.AllowUserToAddRows = false;
		facts.AllowUserToDeleteRows = false;
		facts.RowHeadersVisible = false;
		facts.BorderStyle = BorderStyle.None;
		facts.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
		facts.ShowCellToolTips = false;
		facts.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
		factNameColumn.Name = "factNameColumn";
		resources.ApplyResources(factNameColumn, "factNameColumn");
		factNameColumn.FillWeight = 40F;
		factValueColumn.Name = "factValueColumn";
		resources.ApplyResources(factValueColumn, "factValueColumn");
		factValueColumn.FillWeight = 60F;
		factValueColumn.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
		facts.Columns.AddRange(new DataGridViewColumn[] { factNameColumn, factValueColumn });

		description.Name = "description";
		description.Multiline = true;
		description.ReadOnly = true;
		description.ScrollBars = ScrollBars.Vertical;
		description.Dock = DockStyle.Fill;
		description.BorderStyle = BorderStyle.None;

		detailLayout.Dock = DockStyle.Fill;
		detailLayout.ColumnCount = 2;
		detailLayout.RowCount = 1;
		detailLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
		detailLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
		detailLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		detailLayout.Controls.Add(facts, 0, 0);
		detailLayout.Controls.Add(description, 1, 0);

		history.Name = "history";
		history.Dock = DockStyle.Fill;
		history.ReadOnly = true;
		history.AllowUserToAddRows = false;
		history.AllowUserToDeleteRows = false;
		history.RowHeadersVisible = false;
		history.AutoGenerateColumns = false;
		history.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
		history.MultiSelect = false;
		history.BorderStyle = BorderStyle.None;
		history.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
		history.ShowCellToolTips = false;
		historyDateColumn.Name = "historyDateColumn";
		resources.ApplyResources(historyDateColumn, "historyDateColumn");
		historyDateColumn.DataPropertyName = "DateText";
		historyDateColumn.FillWeight = 18F;
		historyTitleColumn.Name = "historyTitleColumn";
		resources.ApplyResources(historyTitleColumn, "historyTitleColumn");
		historyTitleColumn.DataPropertyName = "Title";
		historyTitleColumn.FillWeight = 100F;
		historyOperationColumn.Name = "historyOperationColumn";
		resources.ApplyResources(historyOperationColumn, "historyOperationColumn");
		historyOperationColumn.DataPropertyName = "Operation";
		historyOperationColumn.FillWeight = 16F;
		historyResultColumn.Name = "historyResultColumn";
		resources.ApplyResources(historyResultColumn, "historyResultColumn");
		historyResultColumn.DataPropertyName = "Result";
		historyResultColumn.FillWeight = 22F;
		historyCodeColumn.Name = "historyCodeColumn";
		resources.ApplyResources(historyCodeColumn, "historyCodeColumn");
		historyCodeColumn.DataPropertyName = "HResult";
		historyCodeColumn.FillWeight = 14F;
		history.Columns.AddRange(new DataGridViewColumn[] { historyDateColumn, historyTitleColumn, historyOperationColumn, historyResultColumn, historyCodeColumn });

		detailsPage.Controls.Add(detailLayout);
		historyPage.Controls.Add(history);
		detailTabs.Controls.Add(detailsPage);
		detailTabs.Controls.Add(historyPage);
		split.Panel2.Controls.Add(detailTabs);

		pendingPage.Name = "pendingFileOperationsPage";
		pendingPage.Text = Strings.PendingMoves_Title;
		pendingResults.Name = "pendingFileOperationsResults";
		pendingResults.Dock = DockStyle.Fill;
		pendingStatus.Dock = DockStyle.Top;
		pendingStatus.AutoSize = true;
		pendingStatus.Padding = new Padding(8);
		pendingStatus.Text = Strings.PendingMoves_Description;
		pendingPage.Controls.Add(pendingResults);
		pendingPage.Controls.Add(pendingStatus);
		detailTabs.TabPages.Add(pendingPage);

		footer.Dock = DockStyle.Fill;
		footer.ColumnCount = 2;
		footer.RowCount = 1;
		footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260F));
		summary.Name = "summary";
		summary.Dock = DockStyle.Fill;
		summary.Padding = new Padding(8, 7, 0, 0);
		summary.AutoEllipsis = true;
		resources.ApplyResources(summary, "summary");
		progress.Name = "progress";
		progress.Dock = DockStyle.Fill;
		progress.Margin = new Padding(8, 8, 12, 8);
		progress.Visible = false;
		footer.Controls.Add(summary, 0, 0);
		footer.Controls.Add(progress, 1, 0);

		layout.Controls.Add(heading, 0, 0);
		layout.Controls.Add(status, 0, 1);
		layout.Controls.Add(optionsPanel, 0, 2);
		layout.Controls.Add(rebootPanel, 0, 3);
		layout.Controls.Add(toolbar, 0, 4);
		layout.Controls.Add(split, 0, 5);
		layout.Controls.Add(footer, 0, 6);
		Controls.Add(layout);
		Font = new Font("Segoe UI", 10F);
		AutoScaleDimensions = new SizeF(96F, 96F);
		AutoScaleMode = AutoScaleMode.Dpi;
		Size = new Size(960, 680);
		ResumeLayout(false);
	}

	/// <summary>
	/// The single-operation lock and cancel handle; non-null exactly while a search, install,
	/// setting change or pending-operations read runs.
	/// </summary>
	CancellationTokenSource? running;
	/// <summary>
	/// Latest search result; null until the first successful search.
	/// </summary>
	SearchResult? last;
	bool showingState;
	/// <summary>
	/// True while the agent reports the installation stage, so cancel reads as stopping after the
	/// current update.
	/// </summary>
	bool installingCurrentUpdate;
	/// <summary>
	/// Cached palette colours read by ApplyPalette's recursive Apply.
	/// </summary>
	Color surface;
	Color text;
	IContainer? components;
	/// <summary>
	/// Update rows keyed by update id; Present rebuilds it and the grid shows a filtered, sorted
	/// copy.
	/// </summary>
	readonly Dictionary<string, UpdateRow> rows = new();
	CheckBox showOptional = null!;
	CheckBox microsoftUpdate = null!;
	RendarenButton search = null!;
	RendarenButton installSelected = null!;
	RendarenButton installAll = null!;
	RendarenButton prepareRestart = null!;
	RendarenButton planUpdates = null!;
	RendarenButton cancel = null!;
	RendarenButton restart = null!;
	/// <summary>
	/// Created here rather than in InitializeComponent; the constructor adds it to the toolbar.
	/// </summary>
	readonly RendarenButton pendingMoves = new() { Name = "pendingMoves", AutoSize = true, MinimumSize = new Size(190, 32), AccessibleDescription = "Windows Session Manager · pending file operations" };
	FlowLayoutPanel optionsPanel = null!;
	FlowLayoutPanel rebootPanel = null!;
	Label rebootText = null!;
	ProgressBar progress = null!;
	SplitContainer split = null!;
	DataGridView updates = null!, facts = null!, history = null!;
	DataGridViewCheckBoxColumn updateSelectedColumn = null!;
	DataGridViewTextBoxColumn updateTitleColumn = null!, updateKbColumn = null!, updateClassificationColumn = null!, updateStatusColumn = null!, updateRebootColumn = null!;
	DataGridViewTextBoxColumn factNameColumn = null!, factValueColumn = null!;
	DataGridViewTextBoxColumn historyDateColumn = null!, historyTitleColumn = null!, historyOperationColumn = null!, historyResultColumn = null!, historyCodeColumn = null!;
	RendarenTabControl detailTabs = null!;
	TabPage detailsPage = null!, historyPage = null!;
	TableLayoutPanel detailLayout = null!, layout = null!, footer = null!;
	FlowLayoutPanel toolbar = null!;
	Label heading = null!, status = null!, summary = null!, managedNote = null!;
	TextBox description = null!;
	TabPage pendingPage = null!;
	RendarenResultTable pendingResults = null!;
	Label pendingStatus = null!;

	void FitPendingFileOperations()
	{
		// Acts only while the pending tab is shown and the split is at least 100 pixels tall.
		if (!ReferenceEquals(detailTabs.SelectedTab, pendingPage) || split.Height < 100)
		{
			return;
		}
		// The top pane shrinks to the smaller of a sixth of the height and 80 logical units, but
		// never below Panel1MinSize. At 96 DPI with height 600, that is min(100, 80) = 80.
		int splitter = Math.Max(split.Panel1MinSize, Math.Min(split.Height / 6, this.LogicalToDeviceUnits(80)));
		// The new distance is applied only if the bottom pane keeps at least Panel2MinSize after
		// the splitter width.
		if (split.Height - splitter - split.SplitterWidth >= split.Panel2MinSize)
		{
			split.SplitterDistance = splitter;
		}
	}
}
