namespace RENDAREN.MMC.Hosting;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using RENDAREN.MMC.Native;
using RENDAREN.MMC.Theming;
using RENDAREN.UI.WinForms;

internal sealed class FxPropertySheet {
	public sealed record PageDescription(string Title, int Width, int Height);

	public readonly record struct PageAnswer(bool Allow, int NewActivePageId);

	private sealed class Page {
		public required PageDescription Description { get; init; }
		public required TabPage Tab { get; init; }
		public bool Initialized;
		public bool Dirty;
	}

	private static readonly ConcurrentDictionary<int, FxPropertySheet> Sheets = new();
	private static int s_nextSheetId;

	private readonly int _sheetId;
	private readonly nint _ownerHandle;
	private readonly List<Page> _pages = [];
	private readonly Action<string, int> _notify;
	private readonly Func<string, int, PageAnswer> _request;
	private readonly RendarenDialog _form;
	private readonly TabControl _tabs;
	private readonly Button _ok;
	private readonly Button _cancel;
	private readonly Button _apply;
	// The MMC active page (RequestSheetActivePage in-process; STA thread via the OOP stream); -1
	// before the first page ACTIVATE, mirroring comctl32 PSM_GETCURSEL.
	private int _activePage = -1;
	private bool _closing;
	private bool _cancelToClose;
	private readonly FxWorkerThread? _worker;
	private int _retired;
	private readonly IDisposable? _lifetime;

	public static int AllocateSheetId() => Interlocked.Increment(ref s_nextSheetId);

	internal bool IsClosed => _closing;

	public FxPropertySheet(int sheetId, nint ownerHandle, string title, IReadOnlyList<PageDescription> pages,
		bool hideApplyButton, Action<string, int> notify, Func<string, int, PageAnswer> request, FxWorkerThread? worker = null) {
		_sheetId = sheetId;
		_ownerHandle = ownerHandle;
		_notify = notify;
		_request = request;
		_worker = worker;

		var width = Math.Max(360, pages.Max(p => p.Width) + 24);
		var height = Math.Max(300, pages.Max(p => p.Height) + 24);

		_form = new RendarenDialog {
			Text = title,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false,
			MinimizeBox = false,
			StartPosition = FormStartPosition.CenterScreen,
			ShowInTaskbar = true,
			KeyPreview = true,
			AutoScaleMode = AutoScaleMode.Font
		};

		// Multiline tabs keep every (possibly many) page reachable; the sheet is non-pinning so
		// the tab strip itself exposes the inactive pages.
		_tabs = new TabControl { Dock = DockStyle.Fill, Multiline = true };

		foreach (var description in pages) {
			var tab = new TabPage(description.Title) { AutoScroll = true, UseVisualStyleBackColor = true };
			_pages.Add(new Page { Description = description, Tab = tab });
			_tabs.TabPages.Add(tab);
		}

		var buttons = new FlowLayoutPanel {
			Dock = DockStyle.Bottom,
			FlowDirection = FlowDirection.RightToLeft,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			Height = 42,
			Padding = new Padding(8, 8, 8, 6)
		};
		_apply = new RendarenToolbarButton { Text = Strings.FxPropertySheet_Apply, MinimumSize = new(96, 32), Enabled = false, Visible = !hideApplyButton };
		_cancel = new RendarenToolbarButton { Text = Strings.FxPropertySheet_Cancel, MinimumSize = new(96, 32), DialogResult = DialogResult.None };
		_ok = new RendarenToolbarButton { Text = Strings.FxPropertySheet_Ok, MinimumSize = new(96, 32) };
		buttons.Controls.Add(_apply); // RightToLeft arrangement: Apply, Cancel, OK from the edge
		buttons.Controls.Add(_cancel);
		buttons.Controls.Add(_ok);

		_form.Controls.Add(_tabs);
		_form.Controls.Add(buttons);
		_form.UseThemeContext(AppTheme.Context);
		_form.AcceptButton = _ok;
		_form.CancelButton = _cancel;
		_form.ClientSize = new(width, height + buttons.Height + 24);

		_ok.Click += (_, _) => Guard(OnOk);
		_apply.Click += (_, _) => Guard(OnApply);
		_cancel.Click += (_, _) => Guard(() => TryClose(cancel: true));
		_tabs.Selecting += OnTabSelecting;
		_tabs.SelectedIndexChanged += (_, _) => Guard(() => ActivatePage(_tabs.SelectedIndex));
		_form.FormClosing += OnFormClosing;
		_form.FormClosed += (_, _) => Sheets.TryRemove(sheetId, out _);
		Sheets[sheetId] = this;

		_lifetime = worker?.Own(() => Close(sendReset: false));
	}

	public void Show() {
		// A sheet queued after its worker shut down, or owned by an already-retired worker, must
		// release its pages and form instead of staying missing from the AppDomain sheet registry.
		if (_closing || Volatile.Read(ref _retired) != 0 || _worker is { AcceptsCalls: false }) {
			Close(sendReset: false);
			return;
		}

		Win32.SetForegroundWindow(_ownerHandle);
		Guard(() => {
			_form.Show(new Win32WindowHandle(_ownerHandle));
			ActivatePage(_tabs.SelectedIndex);
		});
	}

	/// <summary>Applies an in-proc property-sheet command to its worker-owned form (the message pump
	/// runs only there, so forms are resolved through the registry and touched solely on their STA
	/// thread). Returns false when the command is not a property-sheet command.</summary>
	public static bool TryHandleCommand(object command,
		FxWorkerThread? sender = null) {
		switch (command.GetType().Name) {
			case "SetPropertyPageControlCommand":
			case "SetDirtyFlagPropertySheetCommand":
			case "ClearDirtyFlagPropertySheetCommand":
			case "CancelToClosePropertySheetCommand":
			case "SetActivePagePropertySheetCommand":
			case "ProcessDialogKeyPropertySheetCommand":
				break;
			default:
				return false;
		}

		var sheetId = (int)command.GetType().GetProperty("SheetId")!.GetValue(command)!;
		var pageId = (int)command.GetType().GetProperty("PageId")!.GetValue(command)!;
		if (!Sheets.TryGetValue(sheetId, out var sheet) || sheet._closing || Volatile.Read(ref sheet._retired) != 0) {
			return true;
		}

		var owner = sheet._worker;
		// Retirement belongs to the sending worker. A message for an older same-id property worker
		// must not mutate or dispose the current sheet after its COM slot has been recycled.
		if (sender != null && owner != sender) {
			return true;
		}
		// The response can be executed on the form's STA while TAP still owns the caller; it must
		// not wait for COM's main-thread continuation to start or free its marshalled argument.
		if (owner is { IsOnThisThread: false }) {
			owner.Post(() => TryHandleCommand(command, owner!));
			return true;
		}

		sheet.Guard(() => {
			switch (command.GetType().Name) {
				case "SetPropertyPageControlCommand":
					sheet.AttachPageControl(pageId, (Control)command.GetType().GetProperty("Control")!.GetValue(command)!);
					break;
				case "SetDirtyFlagPropertySheetCommand":
					sheet.SetDirty(pageId, true);
					break;
				case "ClearDirtyFlagPropertySheetCommand":
					sheet.SetDirty(pageId, false);
					break;
				case "CancelToClosePropertySheetCommand":
					sheet.SetCancelToClose();
					break;
				case "SetActivePagePropertySheetCommand":
					sheet.SelectPage((int)command.GetType().GetProperty("NewActivePageId")!.GetValue(command)!);
					break;
			}
		});
		return true;
	}

	private void AttachPageControl(int pageId, Control? container) {
		if (container is not { } || pageId < 0 || pageId >= _pages.Count) {
			// No control == the CPropertyPage handle the COM response could not return: the page
			// stays an empty tab rather than crashing the whole sheet.
			return;
		}

		var tab = _pages[pageId].Tab;
		container.Dock = DockStyle.Fill;
		tab.Controls.Add(container);
	}

	private void SetDirty(int pageId, bool dirty) {
		if (pageId >= 0 && pageId < _pages.Count) {
			_pages[pageId].Dirty = dirty;
		}

		RefreshApplyButton();
	}

	private void RefreshApplyButton() {
		// After CancelToClose the sheet has a Close button: Apply cannot apply non-modally anyway
		// (that is exactly what selected CancelToClose), and no Ok/Cancel remains to clear dirty.
		_apply.Enabled = !_cancelToClose && _pages.Any(p => p.Dirty);
	}

	private void SetCancelToClose() {
		// MMC answered OC_CANCELTOCLOSE: this sheet must translate Cancel to a silent CANCEL and
		// must not prompt on close, because its pages are non-modally applied.
		_cancelToClose = true;
		_cancel.Text = Strings.FxPropertySheet_Close;
		RefreshApplyButton();
	}

	private void SelectPage(int pageId) {
		if (pageId >= 0 && pageId < _pages.Count) {
			_tabs.SelectedIndex = pageId;
		}
	}

	private void InitializePage(int index) {
		var page = _pages[index];
		if (page.Initialized) {
			return;
		}
		page.Initialized = true;

		_notify("InitializePropertyPageNotification", index);
	}

	private void OnTabSelecting(object? sender, TabControlCancelEventArgs e) {
		if (_closing || _activePage < 0 || e.TabPageIndex == _activePage) {
			return;
		}

		// MMC's KillActivePage arbitration, Win32 and per-thread: a MMC-vetoed departure cancels
		// the tab switch instead of activating the page — internally from inside TCN_SELCHANGING,
		// through MMC only from an external selection.
		var selecting = e;
		Guard(() => {
			if (!KillActive()) {
				selecting.Cancel = true;
			}
		});
		if (_closing) {
			selecting.Cancel = true;
		}
	}

	internal void ActivatePage(int index) {
		if (_closing || Volatile.Read(ref _retired) != 0) {
			return;
		}

		if (index < 0 || index >= _pages.Count) {
			return;
		}

		_activePage = index;
		InitializePage(index);
		_notify("SetActivePropertyPageNotification", index);
	}

	private bool KillActive() {
		if (_activePage < 0 || !_pages[_activePage].Initialized) {
			return true;
		}

		var answer = _request("KillActivePropertyPageMessageRequestInfo", _activePage);
		if (answer.NewActivePageId >= 0) {
			SelectPage(answer.NewActivePageId);
		}
		return answer.Allow;
	}

	internal bool Commit(string requestType) {
		if (!KillActive()) {
			return false;
		}

		var allAllowed = true;
		for (var i = 0; i < _pages.Count; i++) {
			var page = _pages[i];
			if (!page.Initialized) {
				continue;
			}

			var answer = _request(requestType, i);
			if (answer.Allow) {
				page.Dirty = false;
				continue;
			}

			// A validation failure keeps the page with the error exactly like MMC: select it and
			// cancel the pending OK/Apply so nothing else is applied behind the message box.
			allAllowed = false;
			SelectPage(i);
			break;
		}

		RefreshApplyButton();
		return allAllowed;
	}

	private void OnApply() {
		if (Commit("ApplyPropertyPageMessageRequestInfo") && _activePage >= 0) {
			_notify("SetActivePropertyPageNotification", _activePage);
		}
	}

	private void OnOk() {
		// After CancelToClose Ok no longer applies (MSDN): it behaves exactly like Close.
		if (_cancelToClose) {
			TryClose(cancel: true);
			return;
		}

		if (Commit("OkPropertyPageMessageRequestInfo")) {
			Close(sendReset: false);
		}
	}

	internal void TryClose(bool cancel) {
		if (cancel) {
			// Per page, exactly the way comctl32 asks QUERYCANCEL: the page's OWN provider
			// arbitrates, never a sheet-level answer (which is why this cannot return a querybits
			// bit). CancelToClose means a true cancel is already vetoed here.
			for (var i = 0; i < _pages.Count; i++) {
				if (_pages[i].Initialized && !_cancelToClose && !_request("QueryCancelPropertyPageMessageRequestInfo", i).Allow) {
					SelectPage(i);
					return;
				}
			}
		}

		Close(sendReset: cancel);
	}

	private void OnFormClosing(object? sender, FormClosingEventArgs e) {
		if (_closing) {
			return;
		}

		e.Cancel = true;
		Guard(() => TryClose(cancel: true));
	}

	internal void Close(bool sendReset) {
		if (_closing) {
			return;
		}
		_closing = true;
		_lifetime?.Dispose();
		Sheets.TryRemove(_sheetId, out _);

		for (var i = 0; i < _pages.Count; i++) {
			if (!_pages[i].Initialized) {
				continue;
			}
			if (sendReset) {
				NotifyCleanup("ResetPropertyPageNotification", i);
			}
			NotifyCleanup("DestroyPropertyPageNotification", i);
			_pages[i].Initialized = false;
		}

		// Native node-property pages are hosted as Win32 children. Reclaim every mapped UI object
		// and native resource/callback owner with the page before the form itself is destroyed.
		FxHostedControls.DisposeChildren(_form);
		try {
			_form.Close();
		} finally {
			_form.Dispose();
		}
	}

	private void NotifyCleanup(string type, int page) {
		try {
			_notify(type, page);
		} catch (Exception exception) when (exception is not OutOfMemoryException) {
			SnapInDiagnostics.Trace($"FxPropertySheet {_sheetId}: {type} on page {page} failed: {exception}");
		}
	}

	internal void Guard(Action operation) {
		if (_closing || Volatile.Read(ref _retired) != 0) {
			return;
		}
		if (_worker is { AcceptsCalls: false }) {
			Close(sendReset: false);
			return;
		}

		try {
			operation();
		} catch (Exception exception) when (exception is not OutOfMemoryException) {
			// A fault inside a sheet dialog must close that one dialog, never the domain.
			SnapInDiagnostics.Trace($"FxPropertySheet {_sheetId}: page operation failed: {exception}");
			Close(sendReset: false);
		}
	}

	/// <summary>Closes every sheet this domain still owns for a worker being retired.</summary>
	internal static void RetireFor(FxWorkerThread worker) {
		foreach (var (id, sheet) in Sheets) {
			if (sheet._worker != worker) {
				continue;
			}
			Interlocked.Exchange(ref sheet._retired, 1);
			Sheets.TryRemove(id, out _);
			worker.Retire(() => sheet.Close(sendReset: false));
		}
	}
}
