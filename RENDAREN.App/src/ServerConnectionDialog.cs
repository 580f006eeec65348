/*
 * A settings dialog where the user pastes a join code, saves it, enrolls this machine with a
 * server, and then follows that server's status. Every action, and the status poll, goes through
 * AskAsync. AskAsync passes an operation name and an optional argument to the injected exchange
 * delegate. It stores the reply in shared flags (enrolled, savedLocally, transfer), and
 * UpdateActions then works out which controls are shown and enabled. Once the dialog is shown, a
 * one-second timer polls "status". User actions and polls are tracked apart, and a request counter
 * drops replies that a newer request has overtaken. Closing cancels a lifetime token that every
 * in-flight exchange is linked to.
 */
using RENDAREN.Core;
using RENDAREN.Server.Protocol;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

/// <summary>
/// Owns its timer and the lifetime token source, and releases both in Dispose.
/// </summary>
internal sealed class ServerConnectionDialog : RendarenDialog {
	/// <summary>
	/// The height given here is replaced by the value set in the constructor.
	/// </summary>
	private readonly TextBox code = new() { Name = "serverJoinCode", Dock = DockStyle.Fill, MaxLength = 16000, Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 70 };
	private readonly Label preview = new() { AutoSize = true, Dock = DockStyle.Fill }, status = new() { Name = "serverConnectionStatus", AutoSize = true, Dock = DockStyle.Fill }, error = new() { Name = "serverConnectionError", AutoSize = true, Dock = DockStyle.Fill };
	private readonly RendarenFactList facts = new() { Name = "serverConnectionFacts", Dock = DockStyle.Top, Visible = false, Margin = new Padding(0, 0, 0, 12) };
	private readonly RendarenButton connect = new() { Name = "serverConnect", Text = Strings.Server_SaveConnect, AutoSize = true, Accent = true }, send = new() { Name = "serverSend", Text = Strings.Server_Send, AutoSize = true }, disconnect = new() { Name = "serverDisconnect", Text = Strings.Server_Disconnect, AutoSize = true };
	private readonly RendarenCheckBox software = new() { Name = "serverAllowSoftware", AutoSize = true, Margin = new Padding(0, 16, 0, 2) };
	private readonly Label softwareHint = new() { Name = "serverAllowSoftwareHint", AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 4) };
	/// <summary>
	/// Each request builds its timeout token from this source, so cancelling it on close or dispose
	/// abandons every pending exchange.
	/// </summary>
	private readonly CancellationTokenSource lifetime = new();
	/// <summary>
	/// Started only after the first status reply in Shown, so polling never runs before the saved
	/// connection has been loaded.
	/// </summary>
	private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
	/// <summary>
	/// The transfer state from the latest successful reply; its phase decides whether Send is
	/// blocked.
	/// </summary>
	private ServerTransferState? transfer;
	/// <summary>
	/// busy marks a user action in flight and polling marks a status poll. actionError keeps a
	/// failed action's message from being wiped by later polls. syncing stops a checkbox change
	/// made by code from being sent back as a "software" request.
	/// </summary>
	private bool busy, polling, enrolled, savedLocally, actionError, resourcesDisposed, syncing;
	/// <summary>
	/// Raised by every request; a reply whose number is no longer the latest is ignored.
	/// </summary>
	private int requestNumber;
	/// <summary>
	/// The timeout source of the poll now running, so a user action can cancel it.
	/// </summary>
	private CancellationTokenSource? pendingPoll;

	private readonly PendingServerConnection configuration;
	/// <summary>
	/// Called with an operation name, an optional argument and a token; tests can pass their own
	/// delegate through the internal constructors.
	/// </summary>
	private readonly Func<string, string?, CancellationToken, Task<ServerConnectionResponse>> exchange;

	public ServerConnectionDialog() : this(false) { }

	internal ServerConnectionDialog(bool dark) : this(dark, DevelopmentServerConnection.AskAsync) { }

	internal ServerConnectionDialog(bool dark, Func<string, string?, CancellationToken, Task<ServerConnectionResponse>> exchange) : this(dark, exchange, new PendingServerConnection()) { }

	internal ServerConnectionDialog(bool dark, Func<string, string?, CancellationToken, Task<ServerConnectionResponse>> exchange, PendingServerConnection configuration) {
		this.exchange = exchange;
		this.configuration = configuration;
		Name = "ServerConnectionDialog";
		Text = Strings.Server_Title;
		StartPosition = FormStartPosition.CenterParent;
		ClientSize = new Size(740, 620);
		MinimumSize = new Size(600, 540);
		ShowInTaskbar = MinimizeBox = MaximizeBox = false;
		Font = new Font("Segoe UI", 10F);

		// The window itself does not scroll. Only the content region - the
		// registration card and the status card - does, while the title and
		// the close button stay where the user can always reach them.
		TableLayoutPanel root = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(24) };
		root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		// Row 0 sizes to the header; row 1 - the scrollable stack of
		// cards - takes everything that remains.
		root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		// This third row uses the default size type and holds the Close button.
		root.RowStyles.Add(new RowStyle());

		TableLayoutPanel header = new() { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 20) };
		header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		header.Controls.Add(new Label { Text = Strings.Server_Title, Font = new Font("Segoe UI Semibold", 22F, FontStyle.Bold), AutoSize = true, Dock = DockStyle.Top, Margin = Padding.Empty });
		header.Controls.Add(new Label { Text = Strings.Settings_ServerDescription, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 6, 0, 0) });
		root.Controls.Add(header, 0, 0);

		Panel content = new() { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
		TableLayoutPanel stack = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(0, 0, 4, 0) };
		stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

		// Open with a card for what this dialog is for: pasting the join
		// code. The connection status follows below it.
		RendarenCard registration = new() { Title = Strings.Settings_Registration, Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(20, 16, 20, 18), Margin = new Padding(0, 0, 0, 12) };
		TableLayoutPanel connectionRows = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1 };
		connectionRows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		code.AccessibleName = Strings.Server_Code;
		code.Margin = new Padding(0, 4, 0, 0);
		code.Height = 88;
		connectionRows.Controls.Add(code, 0, 0);
		preview.Margin = new Padding(0, 10, 0, 12);
		connectionRows.Controls.Add(preview, 0, 1);
		connect.Icon = LineIcon.ArrowRight;
		send.Icon = LineIcon.Refresh;
		foreach (RendarenButton button in new[] { connect, send, disconnect }) {
			button.MinimumSize = new Size(140, 38);
			button.Margin = new Padding(0, 0, 8, 0);
		}
		connect.Padding = send.Padding = new Padding(32, 0, 12, 0);
		connectionRows.Controls.Add(connect, 0, 2);
		registration.Controls.Add(connectionRows);
		stack.Controls.Add(registration, 0, 0);

		RendarenCard current = new() { Title = Strings.Settings_ConnectionStatus, Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(20, 16, 20, 18), Margin = Padding.Empty };
		TableLayoutPanel currentRows = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1 };
		currentRows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		status.Margin = new Padding(0, 4, 0, 12);
		currentRows.Controls.Add(status, 0, 0);
		currentRows.Controls.Add(facts, 0, 1);
		error.Visible = false;
		// The error label takes space only while it has text, so clearing the text also hides it.
		error.TextChanged += (_, _) => error.Visible = error.Text.Length > 0;
		error.Margin = new Padding(0, 0, 0, 12);
		currentRows.Controls.Add(error, 0, 2);
		FlowLayoutPanel actions = new() { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = Padding.Empty };
		actions.Controls.AddRange(new Control[] { send, disconnect });
		currentRows.Controls.Add(actions, 0, 3);
		software.Text = Strings.Server_AllowSoftware;
		softwareHint.Text = Strings.Server_AllowSoftwareHint;
		currentRows.Controls.Add(software, 0, 4);
		currentRows.Controls.Add(softwareHint, 0, 5);
		current.Controls.Add(currentRows);
		stack.Controls.Add(current, 0, 1);

		content.Controls.Add(stack);
		root.Controls.Add(content, 0, 1);

		// Close lives on its own row under the scroll region, always in view.
		FlowLayoutPanel bottom = new() { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 16, 0, 0) };
		RendarenButton close = new() { Name = "serverClose", Text = Strings.Window_Close, AutoSize = true, MinimumSize = new Size(110, 38), Margin = Padding.Empty, DialogResult = DialogResult.Cancel };
		close.Click += (_, _) => Close();
		bottom.Controls.Add(close);
		root.Controls.Add(bottom, 0, 2);
		Controls.Add(root);
		AutoScaleDimensions = new SizeF(96F, 96F);
		AutoScaleMode = AutoScaleMode.Dpi;
		CancelButton = close;
		// UpdateActions clears AcceptButton once enrolled, because Connect is hidden then.
		AcceptButton = connect;

		// Decodes the code again on every edit, so the preview and Connect's enabled state follow
		// what was pasted.
		code.TextChanged += (_, _) => UpdateActions();
		connect.Click += async (_, _) => await AskAsync("enroll");
		send.Click += async (_, _) => await AskAsync("send");
		disconnect.Click += async (_, _) => await AskAsync("disconnect");
		// Without the syncing check, AskAsync setting Checked from a server reply would send a new
		// "software" request.
		software.CheckedChanged += async (_, _) => { if (!syncing) await AskAsync("software"); };
		// The dialog may have closed while the first status was awaited, so focus and the timer
		// are only touched if it still exists.
		Shown += async (_, _) => {
			LoadSaved();
			await AskAsync("status");
			if (!IsDisposed) {
				code.Focus();
				timer.Start();
			}
		};
		// Polls only when there is a connection to ask about and no user action is running;
		// AskAsync also drops a tick while a poll is already running.
		timer.Tick += async (_, _) => { if (!busy && (enrolled || savedLocally)) await AskAsync("status"); };
		// The code box is cleared on close, so the pasted join code does not stay in the control.
		FormClosed += (_, _) => { timer.Stop(); lifetime.Cancel(); code.Clear(); };
		UpdateActions();
		UseTheme(SuitePalette.For(dark));
	}

	/// <summary>
	/// Fills savedLocally and the status line from the stored configuration. If reading fails with
	/// one of the listed errors, the store-invalid message is shown and savedLocally stays false.
	/// </summary>
	private void LoadSaved() {
		try {
			SavedServerConnection? saved = configuration.Read();
			savedLocally = saved is not null;
			status.Text = saved is null ? Strings.Server_NotConnected : string.Format(saved.AgentId is null ? Strings.Server_Saved : Strings.Server_StoredConnection, saved.Server);
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException) {
			error.Text = Strings.Server_StoreInvalid;
		}
	}

	/// <summary>
	/// Recomputes the preview text, and the visibility, enabled state and text of each action, from
	/// the current flags.
	/// </summary>
	private void UpdateActions() {
		(string Server, string Key, string Thumbprint)? decoded = JoinCode.Decode(code.Text);
		preview.Text = enrolled
			? Strings.Settings_Registered
			: decoded is { } value && Uri.TryCreate(value.Server, UriKind.Absolute, out Uri? serverUri) && serverUri.UserInfo.Length == 0
				? string.Format(Strings.Server_Target, serverUri.GetLeftPart(UriPartial.Authority))
				: code.TextLength == 0 ? Strings.Server_PasteHint : Strings.Server_InvalidCode;
		// Once a server holds this machine's identity the only thing left to
		// do here is to watch what it has been asked about and to report
		// again; a second enrollment would just repeat the first.
		code.Visible = connect.Visible = !enrolled;
		AcceptButton = enrolled ? null : connect;
		connect.Enabled = !busy && !enrolled && decoded is not null;
		connect.Text = busy ? Strings.Server_Working : Strings.Server_SaveConnect;
		// These phases mean a report is still under way, so Send is disabled and relabelled.
		bool transferring = transfer?.Phase is "queued" or "enrolling" or "collecting" or "sending";
		send.Enabled = !busy && !transferring && (enrolled || savedLocally);
		send.Text = transferring ? Strings.Server_TransferRunning : Strings.Server_Send;
		disconnect.Enabled = !busy && (enrolled || savedLocally);
		softwareHint.Visible = software.Visible = enrolled;
		software.Enabled = !busy;
		code.Enabled = !busy && !enrolled;
	}

	/// <summary>
	/// "status" runs as a background poll and every other operation as a user action. A poll is
	/// skipped while any request is running. A user action is skipped only while another action is
	/// running; it cancels a running poll and clears the last error.
	/// </summary>
	private async Task AskAsync(string operation) {
		bool background = operation is "status";
		if (busy || (background && polling)) return;
		if (background) polling = true;
		else {
			busy = true;
			pendingPoll?.Cancel();
			actionError = false;
			error.Text = "";
			UpdateActions();
		}
		// An action started during a poll raises this number, so the poll's late reply is dropped
		// as well.
		int request = ++requestNumber;
		using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
		try {
			// Remembered so a user action starting now can cancel this poll.
			if (background) pendingPoll = timeout;
			if (operation == "enroll") {
				// The code is stored locally before the server is asked, so a failed enrollment
				// still leaves it saved; Save may throw, and the catch below handles that.
				SavedServerConnection saved = configuration.Save(code.Text.Trim());
				savedLocally = true;
				status.Text = string.Format(Strings.Server_Saved, saved.Server);
			} else if (operation == "disconnect") {
				// The local copy is cleared first, so disconnect removes it even when the exchange
				// then fails.
				configuration.Clear();
				savedLocally = false;
			}
			// The timeout is set after the local save, so only the exchange counts: 80 seconds to
			// enroll, 10 for anything else.
			timeout.CancelAfter(TimeSpan.FromSeconds(operation == "enroll" ? 80 : 10));
			// The argument is the trimmed code for enroll, "on" or "off" for software, and null
			// for the other operations.
			ServerConnectionResponse response = await exchange(operation, operation == "enroll" ? code.Text.Trim() : operation == "software" ? software.Checked ? "on" : "off" : null, timeout.Token);
			if (IsDisposed || lifetime.IsCancellationRequested || request != requestNumber) return;
			if (response.Error is not null) {
				// A poll's error does not replace the message of a failed user action; that
				// message stays until the next action clears actionError.
				if (!background || !actionError) error.Text = ErrorText(response.Error);
				if (!background) actionError = true;
				return;
			}
			transfer = response.Status.Transfer;
			// Pending means the server has the code but has not finished enrolling, so the machine
			// still counts as only saved locally.
			enrolled = response.Status.Server is not null && !response.Status.Pending;
			if (response.Status.Pending) savedLocally = true;
			if (enrolled) {
				// After enrollment the local flag is dropped and the code cleared; UpdateActions
				// then hides the code box and Connect.
				savedLocally = false;
				code.Clear();
			}
			facts.Visible = enrolled;
			if (enrolled) {
				// Shows the last report time in local general format, or a not-yet text, and the
				// number of queued reports.
				RendarenFact[] latest = [new(Strings.Settings_LastReport, response.Status.LastSent?.ToLocalTime().ToString("G") ?? Strings.Server_NotYet), new(Strings.Settings_WaitingReports, response.Status.Queued.ToString())];
				// Replaced only when a value differs, so a poll every second with unchanged values
				// leaves the list alone.
				if (!facts.Facts.SequenceEqual(latest)) facts.SetFacts(latest);
				facts.Height = facts.HeightFor(1);
			}
			if (!background || !actionError) error.Text = "";
			if (software.Checked != response.Status.SoftwareAllowed) { syncing = true; software.Checked = response.Status.SoftwareAllowed; syncing = false; }
			// While enrolled, the status lines are the connection, the transfer text and any
			// server error, with blank lines dropped. When only saved locally, the text already
			// set is kept.
			status.Text = response.Status.Pending ? string.Format(Strings.Server_Saved, response.Status.Server)
				: enrolled ? string.Join(Environment.NewLine, new[] { string.Format(Strings.Server_Connected, response.Status.Server), TransferText(transfer), response.Status.Error is null ? "" : ErrorText(response.Status.Error) }.Where(line => !string.IsNullOrWhiteSpace(line)))
				: savedLocally ? status.Text : Strings.Server_NotConnected;
			if (response.Status.Pending && transfer is not null) status.Text += Environment.NewLine + TransferText(transfer);
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException or ArgumentException) {
			if (IsDisposed || lifetime.IsCancellationRequested || request != requestNumber) return;
			// Picks a message from the exception type; any other listed error means the service
			// could not be reached, worded by whether a connection is saved.
			if (!background || !actionError) error.Text = ex is UnauthorizedAccessException ? Strings.Server_Administrator : ex is System.Security.Cryptography.CryptographicException ? Strings.Server_StoreInvalid : savedLocally ? Strings.Server_SavedNoService : Strings.Server_NoService;
			if (!background) actionError = true;
			// The local configuration was already cleared, so a failed disconnect still reads as
			// not connected unless the server had reported enrollment.
			if (operation == "disconnect" && !enrolled) status.Text = Strings.Server_NotConnected;
		} finally {
			if (background) {
				polling = false;
				// Cleared only if it still points at this request's source.
				if (ReferenceEquals(pendingPoll, timeout)) pendingPoll = null;
			} else busy = false;
			if (!IsDisposed) UpdateActions();
		}
	}

	/// <summary>
	/// A collecting phase with a detail shows a 1-based position. For Current 2 of Total 8 it shows
	/// 3 of 8; once Current reaches Total it shows 8 of 8. An unknown or null phase gives an empty
	/// line, which the status join drops.
	/// </summary>
	private static string TransferText(ServerTransferState? transfer) => transfer?.Phase switch {
		"queued" => Strings.Server_TransferQueued,
		"enrolling" => Strings.Server_Enrolling,
		"collecting" when transfer.Detail is not null => string.Format(Strings.Server_CollectingModule, ModuleName(transfer.Detail), transfer.Current + (transfer.Current < transfer.Total ? 1 : 0), transfer.Total),
		"collecting" => Strings.Server_Collecting,
		"sending" => Strings.Server_Sending,
		"completed" => Strings.Server_TransferCompleted,
		"failed" => Strings.Server_ReportFailed,
		_ => "",
	};

	/// <summary>
	/// Only the text before the first dot is used, for example "usb.devices" gives "RENDAREN.Usb";
	/// an unknown prefix falls back to "RENDAREN".
	/// </summary>
	private static string ModuleName(string detail) => detail.Split('.')[0] switch {
		"system" => "RENDAREN.MSInfo",
		"network" => "RENDAREN.Network",
		"usb" => "RENDAREN.Usb",
		"storage" => "RENDAREN.Storage",
		"firmware" => "RENDAREN.Firmware",
		"boot" => "RENDAREN.Boot",
		"startup" => "RENDAREN.Windows",
		"updates" => "RENDAREN.WindowsUpdate",
		_ => "RENDAREN",
	};

	/// <summary>
	/// Any error code not listed here shows the generic connection-failed message.
	/// </summary>
	private static string ErrorText(string code) => code switch {
		"invalid-code" => Strings.Server_InvalidCode, "already-enrolled" => Strings.Server_AlreadyEnrolled, "collector-busy" => Strings.Server_CollectorBusy,
		"store-invalid" => Strings.Server_StoreInvalid, "report-failed" => Strings.Server_ReportFailed,
		"unsupported-version" => Strings.Server_UpdateService,
		_ => Strings.Server_ConnectionFailed,
	};

	/// <summary>
	/// The flag makes a repeated Dispose skip the second release. Cancelling lifetime before
	/// disposing it ends any exchange still waiting on a linked token.
	/// </summary>
	protected override void Dispose(bool disposing) {
		if (disposing && !resourcesDisposed) {
			resourcesDisposed = true;
			timer.Dispose();
			lifetime.Cancel();
			lifetime.Dispose();
		}
		base.Dispose(disposing);
	}
}
