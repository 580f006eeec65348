/*
 * Hosts Windows Forms forms inside a text terminal. The session installs its own synchronization
 * context on the creating thread, keeps an ordered stack of shown forms as cell-based windows, and
 * runs a loop that renders, reads one terminal input event and drains posted work. Key and mouse
 * input goes to the topmost window, open popups, window-manager chords, WinForms key processing
 * and per-control presenters. After each event, window states are applied and activation and focus
 * are reconciled with WinForms. Rendering lays out each window in cells, paints frames, controls
 * and popups onto a screen buffer, and hands the visible region to an ANSI renderer.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Data;
using TextForms.Presenters;
using TextForms.Terminal;
using System.Globalization;

namespace TextForms;

/// <summary>
/// A Windows Forms message loop that draws onto a <see cref="TextForms.Terminal.ITerminal"/>.
/// Call <see cref="Run(Form)"/> on the thread that created the session.
/// </summary>
public sealed class TerminalSession : IDisposable
{
	/// <summary>
	/// Every live session across all threads. Access is guarded by locking the list itself, and
	/// FindFor and RequestExitAll use it to map work to a session.
	/// </summary>
	private static readonly List<TerminalSession> s_sessions = new();
	/// <summary>
	/// Records forms that have already been loaded, so OnLoad runs only once per form even when it
	/// is hidden and shown again. The table holds its keys weakly, so entries go away with the
	/// form.
	/// </summary>
	private static readonly ConditionalWeakTable<Form, object> s_loadedForms = new();
	/// <summary>
	/// Mirror of s_sessions.Count, written under the lock and read with Volatile.Read, so FindFor
	/// can return early without locking when no session exists.
	/// </summary>
	private static int s_sessionCount;

	/// <summary>
	/// The session created on this thread, if any. The constructor refuses a second session, and
	/// Dispose clears this on the UI thread.
	/// </summary>
	[ThreadStatic]
	private static TerminalSession? t_current;

	private readonly ITerminal _terminal;
	private readonly TextFormsOptions _options;
	private readonly AnsiRenderer _renderer;
	private readonly PresenterRegistry _presenters;
	/// <summary>
	/// The context that was current before the session installed its own; Dispose restores it.
	/// </summary>
	private readonly SynchronizationContext? _previousContext;
	private readonly int _uiThreadId;
	/// <summary>
	/// Shown windows in stacking order. Index 0 is the bottom, and the last entry is the active
	/// window that receives keys.
	/// </summary>
	private readonly List<TextWindow> _windows = new();
	/// <summary>
	/// Work posted from any thread through Post. RunPendingWork drains it on the UI thread, and
	/// Dispose fails any leftover items with ObjectDisposedException.
	/// </summary>
	private readonly ConcurrentQueue<PostedWork> _posted = new();
	private readonly ScreenBuffer _screen = new(0, 0);
	/// <summary>
	/// Snapshot of the forms in _windows. UpdateFormSnapshot replaces it as a whole array, so
	/// FindFor can read it from other threads without the session's own lock.
	/// </summary>
	private volatile Form[] _forms = Array.Empty<Form>();
	/// <summary>
	/// Open popups in nesting order. The last one receives keys and is painted on top.
	/// </summary>
	private readonly List<Popup> _popups = new();
	/// <summary>
	/// The form last reported as activated. SynchronizeState compares it with ActiveForm to decide
	/// when to raise Deactivate and Activated.
	/// </summary>
	private Form? _activeForm;
	/// <summary>
	/// The control last reported as focused. GotFocus and LostFocus are raised when GetFocusTarget
	/// yields a different control.
	/// </summary>
	private Control? _focused;
	/// <summary>
	/// Modifiers of the key currently being dispatched, exposed through ModifierKeys and restored
	/// after each key.
	/// </summary>
	private Keys _modifierKeys;
	/// <summary>
	/// Top-left cell of the part of the virtual screen that is shown on the terminal. Mouse
	/// positions are shifted by it.
	/// </summary>
	private Point _viewportOrigin;
	private bool _synchronizing;
	private bool _exitRequested;
	private bool _disposed;
	private const int WM_KEYDOWN = 0x0100;
	private const int WM_SYSKEYDOWN = 0x0104;
	/// <summary>
	/// Window being moved by a title-bar drag. _dragOffset is the distance from its top-left cell
	/// to the pressed cell.
	/// </summary>
	private TextWindow? _dragWindow;
	private Size _dragOffset;
	/// <summary>
	/// Control that received the left press. Later drags and the release go to it even when the
	/// pointer has left it.
	/// </summary>
	private Control? _mouseCapture;
	private Control? _secondaryMouseCapture;
	/// <summary>
	/// Last clicked control, cell and tick count. A double click needs the same control and the
	/// same cell within SystemInformation.DoubleClickTime.
	/// </summary>
	private Control? _lastClickControl;
	private Point _lastClickPosition;
	private long _lastClickTime;
	private const int MaxIconWidth = 24;
	/// <summary>
	/// Increasing number given to each new TextWindow; minimized icons are laid out in this order.
	/// </summary>
	private int _windowSequence;

	/// <summary>
	/// Creates a session bound to <paramref name="terminal"/>. Only one session can
	/// exist on a thread because WinForms keeps one synchronization context there.
	/// </summary>
	public TerminalSession(ITerminal terminal, TextFormsOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(terminal);
		// Only one session may exist per thread, because a second one would overwrite t_current
		// and the installed synchronization context.
		if (t_current is not null)
		{
			throw new InvalidOperationException("This thread already runs a TextForms session.");
		}

		_terminal = terminal;
		_options = options ?? new TextFormsOptions();
		// The presenters receive the aspect ratio as a delegate, so they read the current value
		// instead of the one at construction.
		_presenters = new PresenterRegistry(_options.ShowImagePlaceholders,
			() => ImageCellAspectRatio, _options.Presenters);
		_renderer = new AnsiRenderer(terminal) { ColorDepth = _options.ColorDepth };
		_uiThreadId = Environment.CurrentManagedThreadId;
		Interop.RuntimeHooks.EnsureInstalled();
		// Saved before the context is replaced, so Dispose can put the caller's context back.
		_previousContext = SynchronizationContext.Current;
		SynchronizationContext.SetSynchronizationContext(new Interop.TextFormsSynchronizationContext(this));
		WindowsFormsSynchronizationContext.AutoInstall = false; // else every new Control puts WinForms' context back
		// Registered before the terminal is entered so that FindFor can see the session; if a
		// later step fails, Dispose removes it again.
		lock (s_sessions)
		{
			s_sessions.Add(this);
			s_sessionCount = s_sessions.Count;
		}
		t_current = this;
		// If entering the terminal or sizing the screen throws, Dispose undoes the registration,
		// the context change and the terminal state before the exception propagates.
		try
		{
			_terminal.Enter();
			EnsureScreenSize();
		}
		catch
		{
			Dispose();
			throw;
		}
	}

	/// <summary>The virtual text surface used for painting and ANSI diffs.</summary>
	public ScreenBuffer Screen => _screen;

	/// <summary>Optional capabilities reported by the backing terminal.</summary>
	public TerminalCapabilities Capabilities => _terminal.Capabilities;

	/// <summary>
	/// Requests a terminal bell when the backend supports one.
	/// </summary>
	public bool RequestBell() => _terminal.RequestBell();

	/// <summary>The virtual form whose text frame occupies the focused window slot.</summary>
	public Form? ActiveForm => _windows.Count > 0 ? _windows[^1].Form : null;

	/// <summary>The enabled and visible control that WinForms currently reports as focused.</summary>
	public Control? FocusedControl => _focused;

	internal static TerminalSession? Current => t_current;
	internal TextFormsOptions Options => _options;
	/// <summary>
	/// Width-to-height ratio of one terminal cell. It is the configured value if set, else the
	/// ratio of the terminal's reported cell pixel size, else 0.5. Non-finite or non-positive
	/// results also fall back to 0.5. For example, a reported 8x16 pixel cell gives 0.5, and a
	/// configured 0 gives 0.5.
	/// </summary>
	internal float ImageCellAspectRatio =>
		(_options.ImageCellAspectRatio ?? (_terminal.CellPixelSize is { Width: > 0, Height: > 0 } size
			? size.Width / (float)size.Height
			: 0.5f)) is var value && float.IsFinite(value) && value > 0f
			? value
			: 0.5f;
	internal bool IsUiThread => Environment.CurrentManagedThreadId == _uiThreadId;
	internal Keys ModifierKeys => _modifierKeys;

	/// <summary>
	/// Shows <paramref name="mainForm"/> and dispatches terminal input until the form is disposed
	/// or application exit is requested.
	/// </summary>
	public void Run(Form mainForm)
	{
		ArgumentNullException.ThrowIfNull(mainForm);
		VerifyAccess();
		// Shows the form, then pumps until it is disposed. CloseForm disposes a modeless form, so
		// closing it ends this loop.
		Show(mainForm);
		RunLoop(() => !mainForm.IsDisposed);
	}

	/// <summary>
	/// Message pump for an <see cref="ApplicationContext"/>. Shows each new main form of the
	/// context and runs until the context raises ThreadExit or application exit is requested.
	/// </summary>
	internal void RunContext(ApplicationContext context)
	{
		ArgumentNullException.ThrowIfNull(context);
		VerifyAccess();

		// The loop condition also follows context.MainForm. Whenever it changes, the FormClosed
		// hook moves from the old form to the new one and the new form is shown, so a new main
		// form set during the loop takes effect on the next iteration.
		bool exited = false;
		Form? main = null;
		// ThreadExit only sets a flag that the loop condition reads. A close of the current main
		// form is passed to the context's own closed handling.
		EventHandler onThreadExit = (_, _) => exited = true;
		FormClosedEventHandler onMainFormClosed = (sender, e) =>
		{
			// Closes of forms that are no longer the context's main form are ignored.
			if (ReferenceEquals(sender, context.MainForm))
			{
				Interop.ControlAccess.OnContextMainFormClosed(context, sender, e);
			}
		};
		context.ThreadExit += onThreadExit;
		try
		{
			RunLoop(() =>
			{
				if (!ReferenceEquals(main, context.MainForm))
				{
					if (main is not null)
					{
						main.FormClosed -= onMainFormClosed;
					}
					main = context.MainForm;
					if (main is not null)
					{
						main.FormClosed += onMainFormClosed;
						Show(main);
					}
				}
				return !exited;
			});
		}
		finally
		{
			// The handlers are removed even when the loop throws, so neither the context nor the
			// form keeps a reference to this loop.
			context.ThreadExit -= onThreadExit;
			if (main is not null)
			{
				main.FormClosed -= onMainFormClosed;
			}
		}
	}

	/// <summary>
	/// Requests that the active message loop stops after the current frame.
	/// </summary>
	internal void RequestExit() => _exitRequested = true;

	/// <summary>Shows a modeless form.</summary>
	public void Show(Form form)
	{
		ArgumentNullException.ThrowIfNull(form);
		VerifyAccess();
		ShowCore(form, modal: false);
	}

	/// <summary>
	/// Shows a dialog and blocks the calling thread while continuing to run its
	/// synchronization context, terminal input, rendering, and state synchronization.
	/// </summary>
	public DialogResult ShowDialog(Form form)
	{
		ArgumentNullException.ThrowIfNull(form);
		VerifyAccess();
		// ShowCore would only bring an already shown form to front and would not make it modal, so
		// such a form is rejected.
		if (FindWindow(form) is not null)
		{
			throw new InvalidOperationException("A form that is already visible cannot be displayed as a modal dialog box.");
		}

		// Reset so that a result left over from an earlier showing does not end the loop at once.
		// CheckCloseDialog ends the loop once a result is set and closing is not cancelled.
		form.DialogResult = DialogResult.None;
		Interop.ControlAccess.SetModalState(form, true);
		TextWindow window;
		try
		{
			window = ShowCore(form, modal: true);
			RunLoop(() => !CheckCloseDialog(window));
		}
		finally
		{
			// This also runs when the loop throws. A disposed form has already been removed from
			// _windows by OnFormDisposed.
			if (!form.IsDisposed)
			{
				Interop.ControlAccess.SetModalState(form, false);
				HideCore(form);
			}
		}
		// Unlike a closed modeless form, the dialog is hidden but not disposed, so its result
		// stays readable and it can be shown again.
		return form.DialogResult;
	}

	/// <summary>
	/// Dispatches a decoded terminal input event to visible forms and controls.
	/// </summary>
	public void ProcessInput(InputEvent input)
	{
		ArgumentNullException.ThrowIfNull(input);
		VerifyAccess();
		switch (input)
		{
		case KeyInputEvent key:
			DispatchKey(key);
			break;
		case MouseInputEvent mouse:
			DispatchMouse(mouse);
			break;
		}
		// After every event, window-state changes made by handlers are applied and activation and
		// focus are reconciled. This also happens for event types not handled above.
		ApplyWindowStates();
		SynchronizeState();
	}

	/// <summary>Reads and dispatches all buffered input without waiting.</summary>
	public void ProcessPendingInput()
	{
		VerifyAccess();
		RunPendingWork();
		InputEvent input = null!;
		// With a zero timeout the loop ends as soon as no event is buffered. Posted work runs
		// after each event, so continuations see that event's effects.
		while (!_exitRequested && _terminal.TryReadInput(TimeSpan.Zero, out input))
		{
			ProcessInput(input);
			RunPendingWork();
		}
	}

	/// <summary>Destroys all windows and restores the terminal and threading state.</summary>
	public void Dispose()
	{
		// Repeated calls do nothing. The flag is set first, so VerifyAccess and Post treat the
		// session as disposed even if cleanup throws.
		if (_disposed)
		{
			return;
		}
		_disposed = true;

		// The nested finally blocks mean the terminal is left even if disposing the presenters
		// throws. Windows, registration and threading state are reset even if leaving the terminal
		// throws.
		try
		{
			try
			{
				_presenters.Dispose();
			}
			finally
			{
				_terminal.Leave();
			}
		}
		finally
		{
			foreach (var window in _windows.ToArray())
			{
				// Detach hooks before bypassing normal WinForms close handling.
				window.Form.Disposed -= OnFormDisposed;
				// Forms are only marked invisible here. They are not closed or disposed, and no
				// FormClosing or FormClosed event is raised.
				if (!window.Form.IsDisposed)
				{
					Interop.ControlAccess.SetVisibleState(window.Form, false);
				}
			}
			_windows.Clear();
			_forms = Array.Empty<Form>();
			_activeForm = null;
			_focused = null;
			_popups.Clear();
			lock (s_sessions)
			{
				s_sessions.Remove(this);
				s_sessionCount = s_sessions.Count;
			}
			// Thread-static and context state can only be restored from the UI thread; a call from
			// another thread leaves them unchanged.
			if (IsUiThread)
			{
				t_current = null;
				SynchronizationContext.SetSynchronizationContext(_previousContext);
				WindowsFormsSynchronizationContext.AutoInstall = true;
			}

			// Tasks posted after terminal input ended must not wait forever.
			while (_posted.TryDequeue(out var item))
			{
				item.Cancel();
			}
		}
	}

	/// <summary>Finds the session owning a form. A single session owns work with no form, such as a timer.</summary>
	internal static TerminalSession? FindFor(Control? control)
	{
		// Fast path when no session exists at all.
		if (Volatile.Read(ref s_sessionCount) == 0)
		{
			return null;
		}
		// On a thread that owns a session, that session is returned whatever the control is.
		if (t_current is { } current)
		{
			return current;
		}
		lock (s_sessions)
		{
			// With exactly one session, all work belongs to it, so no form lookup is needed.
			if (s_sessions.Count == 1)
			{
				return s_sessions[0];
			}
			if (control is null)
			{
				return null;
			}
			// Walks to the topmost parent and looks for it in each session's form snapshot. A
			// control whose top is not a shown form gives null.
			var top = control;
			while (top.Parent is { } parent)
			{
				top = parent;
			}
			foreach (var session in s_sessions)
			{
				var forms = session._forms;
				if (Array.IndexOf(forms, top) >= 0)
				{
					return session;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Sets the exit flag of every registered session and returns whether there was any. Each loop
	/// stops at its next condition check.
	/// </summary>
	internal static bool RequestExitAll()
	{
		var requested = false;
		lock (s_sessions)
		{
			foreach (var session in s_sessions)
			{
				session._exitRequested = true;
				requested = true;
			}
		}
		return requested;
	}

	internal bool FocusControl(Control? control)
	{
		// A top-level form is activated by bringing its window to front. The result is false when
		// the form is not shown or a modal window above it blocks the move.
		if (control is Form form && form.TopLevel)
		{
			Activate(form);
			return ReferenceEquals(ActiveForm, form);
		}
		if (control is not { CanSelect: true } target)
		{
			return false;
		}
		// Sets ActiveControl on each ContainerControl ancestor so that GetFocusTarget, which
		// follows ActiveControl down from the form, reaches the target. For a TextBox inside a
		// UserControl on a form, this sets UserControl.ActiveControl to the TextBox and
		// Form.ActiveControl to the UserControl.
		var current = target;
		for (var parent = target.Parent; parent is not null; parent = parent.Parent)
		{
			if (parent is ContainerControl container)
			{
				if (!ReferenceEquals(container.ActiveControl, current))
				{
					container.ActiveControl = current;
				}
				current = container;
			}
		}
		// Select updates WinForms' own state, and SynchronizeState then raises the focus events.
		// The result is true only if the tracked focus ends on the target.
		target.Select();
		SynchronizeState();
		return ReferenceEquals(_focused, target);
	}

	/// <summary>
	/// Queues work for the UI thread and returns a task completed with its result or exception. A
	/// true queued flag also makes a failing item rethrow on the UI thread. On an already disposed
	/// session the item is failed at once instead of waiting forever.
	/// </summary>
	internal Task<object?> Post(Func<object?> work, bool queued)
	{
		var item = new PostedWork(work, queued);
		_posted.Enqueue(item);
		if (_disposed)
		{
			item.Cancel();
		}
		return item.Completion.Task;
	}

	private void SynchronizeState()
	{
		// WinForms focus/activation handlers can request controller-driven focus changes.
		// Guard against transition oscillation and cap any pathological re-entrancy.
		if (_synchronizing)
		{
			return;
		}
		_synchronizing = true;
		try
		{
			// Each pass handles one change, activation first and then focus. Handlers may change
			// either one again, so passes repeat until both are stable, for at most 16 passes.
			for (var pass = 0; pass < 16; pass++)
			{
				var active = ActiveForm;
				if (!ReferenceEquals(active, _activeForm))
				{
					var previous = _activeForm;
					_activeForm = active;
					if (previous is not null && !previous.IsDisposed)
					{
						Interop.ControlAccess.OnDeactivate(previous, EventArgs.Empty);
					}
					// Activated is raised only if the Deactivate handler did not change the active
					// form in the meantime.
					if (active is not null && !active.IsDisposed && ReferenceEquals(active, ActiveForm))
					{
						Interop.ControlAccess.OnActivated(active, EventArgs.Empty);
						// A newly activated form with no active control selects its first tab
						// stop, which a later pass turns into GotFocus.
						if (!active.IsDisposed && active.ActiveControl is null)
						{
							active.SelectNextControl(null, true, true, true, false);
						}
					}
				}
				else
				{
					// A disposed or missing active form leaves no focus target, so the previously
					// focused control receives LostFocus.
					var target = active is { IsDisposed: false } ? GetFocusTarget(active) : null;
					if (ReferenceEquals(target, _focused))
					{
						break;
					}
					var previous = _focused;
					_focused = target;
					if (previous is { IsDisposed: false })
					{
						Interop.ControlAccess.OnLostFocus(previous, EventArgs.Empty);
					}
					if (target is { IsDisposed: false } && ReferenceEquals(target, _focused))
					{
						Interop.ControlAccess.OnGotFocus(target, EventArgs.Empty);
					}
				}
			}
		}
		finally
		{
			_synchronizing = false;
		}
	}

	/// <summary>
	/// Follows ActiveControl down through nested containers to the innermost control. NumericUpDown
	/// is itself a ContainerControl, but it stays the target instead of descending into its inner
	/// parts.
	/// </summary>
	private static Control GetFocusTarget(Form form)
	{
		Control result = form;
		while (result is ContainerControl container)
		{
			var child = container.ActiveControl;
			if (child is null || result is NumericUpDown)
			{
				break;
			}
			result = child;
		}
		return result;
	}

	/// <summary>
	/// Each iteration renders, waits up to IdleInterval for one input event, and then runs posted
	/// work and Windows messages. The exit flag and keepRunning are checked before each frame.
	/// Because the exit flag stays set, an exit request also ends nested ShowDialog loops running
	/// inside this one.
	/// </summary>
	private void RunLoop(Func<bool> keepRunning)
	{
		InputEvent input = null!;
		while (!_exitRequested && keepRunning())
		{
			Render();
			if (_terminal.TryReadInput(_options.IdleInterval, out input))
			{
				ProcessInput(input);
			}
			RunPendingWork();
		}
	}

	private void RunPendingWork()
	{
		// WinForms timers and other window messages are not terminal input
		// events, so drain the ordinary Windows message queue as well.
		System.Windows.Forms.Application.DoEvents();
		// Items run in the order they were posted. An item that rethrows leaves the remaining
		// items queued for the next call.
		while (_posted.TryDequeue(out var item))
		{
			item.Run();
		}
		SynchronizeState();
	}

	private void VerifyAccess()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (!IsUiThread)
		{
			throw new InvalidOperationException("A TextForms session can only be used on the thread that created it.");
		}
	}

	/// <summary>
	/// Keys go to the top window only, in this order: open popups, window-manager chords, minimized
	/// handling, the context-menu key, presenter command keys up the parent chain, ProcessCmdKey,
	/// form-level keys, dialog keys, presenter previews, KeyDown, and presenter handling. The
	/// character path and KeyUp follow. Any stage that handles the key skips the rest.
	/// </summary>
	private void DispatchKey(KeyInputEvent key)
	{
		if (_windows.Count == 0)
		{
			return;
		}
		var window = _windows[^1];
		var form = window.Form;
		var keyData = ToKeys(key);
		if ((keyData & (Keys.Control | Keys.Alt)) == (Keys.Control | Keys.Alt) &&
			key.KeyChar != '\0' && !char.IsControl(key.KeyChar))
		{
			// AltGr arrives as Ctrl+Alt; a printable character means the chord
			// was text input rather than a shortcut.
			keyData &= ~(Keys.Control | Keys.Alt);
		}
		// logicalKey has the modifiers stripped. A character-only event has Keys.None, so it skips
		// the key stages and goes straight to the character path.
		var logicalKey = keyData & Keys.KeyCode;
		var altPressed = (keyData & Keys.Alt) != 0;
		// While a popup is open it takes every key, so shortcuts and the focused control see
		// nothing.
		if (_popups.Count > 0)
		{
			HandlePopupKey(keyData, key.KeyChar);
			return;
		}
		if (HandleWindowManagerKey(window, keyData))
		{
			return;
		}
		// A minimized active window reacts only to Enter or Space, which restore it; all other
		// keys are dropped.
		if (window.State == FormWindowState.Minimized)
		{
			if (logicalKey is Keys.Enter or Keys.Space)
			{
				form.WindowState = FormWindowState.Normal;
			}
			return;
		}
		var target = GetFocusTarget(form);
		// Apps or Shift+F10 opens the focused control's context menu at its top-left cell instead
		// of reaching the control.
		if ((keyData == Keys.Apps || keyData == (Keys.F10 | Keys.Shift)) && target.ContextMenuStrip is { } contextMenu)
		{
			var bounds = GetScreenBounds(target) ?? new Rectangle(Point.Empty, Size.Empty);
			Presenters.ContextMenuPresenter.Show(contextMenu, target,
				new Rectangle(bounds.Location, Size.Empty));
			return;
		}
		var presenter = _presenters.For(target);
		var previousModifiers = _modifierKeys;
		// Expose the modifiers of this key while it is being dispatched.
		_modifierKeys = keyData & ~Keys.KeyCode;
		try
		{
			var suppressRepeatedKey = false;
			if (logicalKey != Keys.None)
			{
				// A synthetic WM_KEYDOWN message, or WM_SYSKEYDOWN when Alt is held, carries the
				// key code as wParam, because ProcessCmdKey takes a Message.
				var message = Message.Create(IntPtr.Zero,
					altPressed ? WM_SYSKEYDOWN : WM_KEYDOWN,
					(nint)(int)logicalKey,
					IntPtr.Zero);
				for (Control? walk = target; walk is not null; walk = walk.Parent)
				{
					if (_presenters.For(walk).HandleCommandKey(walk, keyData))
					{
						return;
					}
				}
				if (Interop.ControlAccess.ProcessCmdKey(target, ref message, keyData))
				{
					return;
				}
				if (HandleFormKey(form, keyData, key.KeyChar))
				{
					return;
				}
				// Dialog keys reach ProcessDialogKey only when neither the control through
				// IsInputKey nor, without Alt, its presenter wants the key itself.
				if (!(Interop.ControlAccess.IsInputKey(target, keyData) || !altPressed && presenter.WantsKey(target, keyData)) &&
					Interop.ControlAccess.ProcessDialogKey(target, keyData))
				{
					return;
				}
				for (Control? walk = target; walk is not null; walk = walk.Parent)
				{
					if (_presenters.For(walk).PreviewKey(walk, keyData))
					{
						return;
					}
				}
				var e = new KeyEventArgs(keyData);
				RaiseKeyEvent(form, target, e, Interop.ControlAccess.OnKeyDown);
				// A KeyDown handler that sets SuppressKeyPress also stops the character stage
				// below.
				suppressRepeatedKey = e.SuppressKeyPress;
				// IsAlive is checked after each handler, because a handler may dispose the control
				// or close the window; the later stages are then skipped.
				if (!e.Handled && IsAlive(target, window))
				{
					presenter.HandleKey(target, keyData);
				}
			}
			var character = key.KeyChar;
			if (character != '\0' && !suppressRepeatedKey && IsAlive(target, window))
			{
				// Characters the target does not take as input, and all Alt chords,
				// go through dialog (mnemonic) processing; Alt chords raise no KeyPress.
				var dialogHandled =
					(altPressed || !(Interop.ControlAccess.IsInputChar(target, character) || presenter.WantsChar(target, character))) &&
					Interop.ControlAccess.ProcessDialogChar(target, character);
				if (!dialogHandled && !altPressed && IsAlive(target, window))
				{
					var e = new KeyPressEventArgs(character);
					// With KeyPreview the form gets KeyPress first, and the target gets it only if
					// the form did not handle it. The presenter then applies e.KeyChar, which a
					// handler may have changed.
					if (form.KeyPreview && !ReferenceEquals(form, target))
					{
						Interop.ControlAccess.OnKeyPress(form, e);
					}
					if (!e.Handled && IsAlive(target, window))
					{
						Interop.ControlAccess.OnKeyPress(target, e);
					}
					if (!e.Handled && IsAlive(target, window))
					{
						presenter.HandleChar(target, e.KeyChar);
					}
				}
			}
			// Input here has no separate key-release events, so KeyUp is raised in the same
			// dispatch right after the press.
			if (logicalKey != Keys.None && IsAlive(target, window))
			{
				RaiseKeyEvent(form, target, new KeyEventArgs(keyData), Interop.ControlAccess.OnKeyUp);
			}
		}
		finally
		{
			_modifierKeys = previousModifiers;
		}
	}

	/// <summary>
	/// Raises a key event on the form first when KeyPreview is on. The target then gets it unless
	/// the form handled it or the target was disposed.
	/// </summary>
	private static void RaiseKeyEvent(Form form, Control target, KeyEventArgs e, Action<Control, KeyEventArgs> raise)
	{
		if (form.KeyPreview && !ReferenceEquals(form, target))
		{
			raise(form, e);
		}
		if (!e.Handled && !target.IsDisposed)
		{
			raise(target, e);
		}
	}

	private bool IsAlive(Control target, TextWindow window) => !target.IsDisposed && IsShown(window);

	/// <summary>
	/// These chords are checked before any control sees the key. keyData must match exactly, so the
	/// same key with extra modifiers falls through to the controls.
	/// </summary>
	private bool HandleWindowManagerKey(TextWindow window, Keys keyData)
	{
		switch (keyData)
		{
		case Keys.Control | Keys.F4:
		case Keys.Alt | Keys.F4:
			CloseForm(window.Form);
			return true;
		case Keys.Control | Keys.F6:
			ActivateNextWindow();
			return true;
		case Keys.Alt | Keys.Space:
		case Keys.Alt | Keys.Subtract:
		case Keys.Alt | Keys.OemMinus:
			OpenControlMenu(window);
			return true;
		case Keys.Control | Keys.F5:
			Execute(window, WindowCommand.Restore);
			return true;
		case Keys.Control | Keys.F9:
			Execute(window, WindowCommand.Minimize);
			return true;
		case Keys.Control | Keys.F10:
			Execute(window, window.State == FormWindowState.Maximized ? WindowCommand.Restore : WindowCommand.Maximize);
			return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// Searches depth-first over visible, enabled children in Controls order. Each child's
	/// presenter gets the key before that child's own children, and the first one that handles it
	/// stops the search.
	/// </summary>
	private bool HandleFormKey(Control parent, Keys keyData, char character)
	{
		for (var i = 0; i < parent.Controls.Count; i++)
		{
			var child = parent.Controls[i];
			if (child.Visible && child.Enabled &&
				(_presenters.For(child).HandleFormKey(child, keyData, character) ||
					HandleFormKey(child, keyData, character)))
			{
				return true;
			}
		}
		return false;
	}

	private void HandlePopupKey(Keys keyData, char character)
	{
		// Navigation keys move the selection of the innermost popup. Enter accepts only when an
		// item is selected, Escape closes this popup and any opened from it, and other keys go to
		// the popup itself.
		var popup = _popups[^1];
		switch (keyData)
		{
		case Keys.Up:
			popup.List.Move(-1);
			break;
		case Keys.Down:
			popup.List.Move(1);
			break;
		case Keys.Home:
			popup.List.MoveToEdge(false);
			break;
		case Keys.End:
			popup.List.MoveToEdge(true);
			break;
		case Keys.PageUp:
			popup.List.MovePage(-1);
			break;
		case Keys.PageDown:
			popup.List.MovePage(1);
			break;
		case Keys.Enter:
			if (popup.List.Selected >= 0)
			{
				popup.Accept(this, popup.List.Selected);
			}
			break;
		case Keys.Escape:
			ClosePopup(popup, ToolStripDropDownCloseReason.Keyboard);
			break;
		default:
			popup.HandleKey(this, keyData, character);
			break;
		}
	}

	private static Keys ToKeys(KeyInputEvent key)
	{
		// The low 16 bits of the console key, the part that Keys.KeyCode covers, become the key
		// code, and the console modifier flags are added as Keys flags.
		var result = (Keys)((uint)key.Key & 0xffff);
		if ((key.Modifiers & ConsoleModifiers.Shift) != 0)
		{
			result |= Keys.Shift;
		}
		if ((key.Modifiers & ConsoleModifiers.Control) != 0)
		{
			result |= Keys.Control;
		}
		if ((key.Modifiers & ConsoleModifiers.Alt) != 0)
		{
			result |= Keys.Alt;
		}
		return result;
	}

	private void DispatchMouse(MouseInputEvent mouse)
	{
		// Terminal coordinates are relative to the visible region. Adding the viewport origin
		// gives virtual screen cells, which all hit tests use.
		var point = new Point(mouse.Position.X + _viewportOrigin.X, mouse.Position.Y + _viewportOrigin.Y);
		// A press outside a drop-down form that is the top window cancels it by setting
		// DialogResult, which ends its dialog loop. Captures are cleared so the following release
		// goes nowhere.
		if (mouse.Action == MouseAction.Press && _windows.Count > 0 && _windows[^1] is { } activeWindow &&
			activeWindow.Form is ControlDropDownForm && !activeWindow.Bounds.Contains(point))
		{
			activeWindow.Form.DialogResult = DialogResult.Cancel;
			_mouseCapture = _secondaryMouseCapture = _lastClickControl = null;
			return;
		}
		switch (mouse.Action)
		{
		case MouseAction.Press:
			if (mouse.Button == MouseButton.Right)
			{
				HandleSecondaryMouse(point, MouseAction.Press);
			}
			else if (mouse.Button == MouseButton.Left)
			{
				HandleMouseDown(point);
			}
			break;
		case MouseAction.Release:
			if (mouse.Button == MouseButton.Right)
			{
				HandleSecondaryMouse(point, MouseAction.Release);
			}
			else if (mouse.Button == MouseButton.Left)
			{
				HandleMouseUp(point);
			}
			break;
		case MouseAction.Drag:
			if (mouse.Button == MouseButton.Left && _dragWindow is { } dragging)
			{
				// While dragging, a window may leave the left edge until only 2 columns remain,
				// and its top row stays on screen. On an 80-column screen, a 30-wide window's X is
				// clamped to -28..78.
				dragging.Location = new Point(
					Math.Clamp(point.X - _dragOffset.Width, 2 - dragging.Bounds.Width, _screen.Width - 2),
					Math.Clamp(point.Y - _dragOffset.Height, 0, _screen.Height - 1));
			}
			else if (mouse.Button == MouseButton.Left && _mouseCapture is { IsDisposed: false, Enabled: true } captured &&
				GetScreenBounds(captured) is { } captureBounds)
			{
				_presenters.For(captured).HandleMouseMove(captured, captureBounds.Size,
					new Point(point.X - captureBounds.X, point.Y - captureBounds.Y));
			}
			break;
		case MouseAction.Wheel:
			if (_popups.Count > 0)
			{
				// The wheel scrolls the innermost popup by -3 rows for a positive delta and +3
				// otherwise. Without popups, the enabled control under the pointer in the top
				// window gets the raw delta.
				_popups[^1].List.Scroll(mouse.WheelDelta > 0 ? -3 : 3);
			}
			else if (_windows.Count > 0 && FindControlAt(_windows[^1], point) is { } target && target.Control.Enabled)
			{
				_presenters.For(target.Control).HandleWheel(target.Control, mouse.WheelDelta);
			}
			break;
		}
	}

	/// <summary>
	/// Handles the right button for the top window only, and not while popups are open. A press
	/// focuses and remembers the enabled control under the pointer; the release over that same
	/// control raises the click events and opens its context menu.
	/// </summary>
	private void HandleSecondaryMouse(Point position, MouseAction action)
	{
		if (_windows.Count == 0 || _popups.Count > 0)
		{
			return;
		}
		var window = _windows[^1];
		var target = FindControlAt(window, position);
		if (action == MouseAction.Press)
		{
			_secondaryMouseCapture = target is { Control.Enabled: true } ? target.Value.Control : null;
			if (_secondaryMouseCapture is { } secondary)
			{
				FocusControl(secondary);
				if (_presenters.For(secondary).UseNativeMouseEvents && RaisesMouseButtonEvents(secondary))
				{
					var sourceArgs = CreateMouseArgs(window, target!.Value, position);
					Interop.ControlAccess.OnMouseDown(secondary, new MouseEventArgs(
						MouseButtons.Right, 1, sourceArgs.X, sourceArgs.Y, 0));
				}
			}
			return;
		}
		if (_secondaryMouseCapture is not { } control)
		{
			return;
		}
		_secondaryMouseCapture = null;
		if (control.IsDisposed)
		{
			return;
		}
		var releasedOnControl = target is { Control: var resolved } && ReferenceEquals(resolved, control) && control.Enabled;
		var release = releasedOnControl
			? CreateMouseArgs(window, target!.Value, position)
			: new MouseEventArgs(MouseButtons.Right, 1, -1, -1, 0);
		// CreateMouseArgs always reports the left button, so the arguments are rebuilt with
		// MouseButtons.Right.
		release = new MouseEventArgs(MouseButtons.Right, 1, release.X, release.Y, 0);
		if (releasedOnControl && _presenters.For(control).UseNativeMouseEvents)
		{
			Interop.ControlAccess.OnMouseClick(control, release);
		}
		if (!control.IsDisposed && _presenters.For(control).UseNativeMouseEvents && RaisesMouseButtonEvents(control))
		{
			Interop.ControlAccess.OnMouseUp(control, release);
		}
		// The context menu opens once the right button is released over its control.
		if (releasedOnControl && !control.IsDisposed &&
			control.ContextMenuStrip is { } contextMenu)
		{
			Presenters.ContextMenuPresenter.Show(contextMenu, control,
				new Rectangle(position, Size.Empty));
		}
	}

	private void HandleMouseDown(Point position)
	{
		// Popups are hit-tested innermost first. A press inside one either scrolls it or selects
		// and accepts the item under the pointer.
		if (_popups.Count > 0)
		{
			for (var popupIndex = _popups.Count - 1; popupIndex >= 0; popupIndex--)
			{
				var popup = _popups[popupIndex];
				var bounds = popup.List.Bounds;
				if (bounds.Contains(position))
				{
					if (popup.List.HandleScrollClick(position))
					{
						return;
					}
					var index = popup.List.IndexAt(position);
					if (popup.List.Select(index))
					{
						popup.Accept(this, index);
					}
					return;
				}
			}
			// Outside popup: dismiss all nested dropdowns, but only
			// toolbar/menu-like targets carry the press through to activation.
			CloseAllPopups(ToolStripDropDownCloseReason.AppFocusChange);
			if (_windows.Count == 0 || FindControlAt(_windows[^1], position)?.Control is not ToolStrip)
			{
				return;
			}
		}
		// Minimized icons are found as well. A press on a window that is not on top brings it to
		// front, unless a modal window is on top, in which case the press is dropped.
		var target = FindWindowAt(position);
		if (target is null)
		{
			return;
		}
		var active = _windows[^1];
		if (!ReferenceEquals(target, active))
		{
			if (active.Modal)
			{
				return;
			}
			BringToFront(target);
			SynchronizeState();
			// Activation handlers may have closed the window in the meantime.
			if (!IsShown(target))
			{
				return;
			}
		}
		var form = target.Form;
		if (target.State == FormWindowState.Minimized)
		{
			form.WindowState = FormWindowState.Normal;
			return;
		}
		// Title-bar areas are tested before client controls. These rectangles are set during
		// painting, so they reflect the last rendered frame.
		if (target.CloseArea.Contains(position))
		{
			CloseForm(form);
		}
		else if (target.ControlBoxArea.Contains(position))
		{
			OpenControlMenu(target);
		}
		else if (target.MaximizeArea.Contains(position))
		{
			ToggleMaximized(target);
		}
		else if (target.MinimizeArea.Contains(position))
		{
			Execute(target, WindowCommand.Minimize);
		}
		else if (target.TitleArea.Contains(position))
		{
			// Only a window in the normal state can be dragged; maximized windows ignore presses
			// on the title.
			if (target.State == FormWindowState.Normal)
			{
				_dragWindow = target;
				_dragOffset = new Size(position.X - target.Bounds.X, position.Y - target.Bounds.Y);
			}
		}
		else if (FindControlAt(target, position) is { } hit && hit.Control.Enabled)
		{
			var control = hit.Control;
			// A handler may refuse the focus or dispose the control, and the press is then
			// dropped.
			if (control.CanSelect)
			{
				FocusControl(control);
				if (control.IsDisposed || !control.ContainsFocus)
				{
					return;
				}
			}
			var local = new Point(position.X - hit.Bounds.X, position.Y - hit.Bounds.Y);
			// A press on the presenter's scroll bar is consumed entirely. Nothing is captured, no
			// click follows, and double-click tracking is reset.
			if (_presenters.For(control).HandleScrollBar(control, hit.Bounds.Size, local))
			{
				_mouseCapture = null;
				_lastClickControl = null;
				return;
			}
			_mouseCapture = control;
			_presenters.For(control).HandleMouseDown(control, hit.Bounds.Size, local);
			// The presenter's handler may have disposed the control, so the capture is released
			// instead of keeping a dead control.
			if (control.IsDisposed)
			{
				_mouseCapture = null;
				return;
			}
			if (_presenters.For(control).UseNativeMouseEvents && RaisesMouseButtonEvents(control))
			{
				Interop.ControlAccess.OnMouseDown(control, CreateMouseArgs(target, hit, position));
			}
		}
	}

	/// <summary>
	/// Ends a window drag if one is active; otherwise it releases the captured control. A click
	/// happens only when the release lands on that same enabled control, and scroll bars never get
	/// one. Presenter HandleMouseUp and native MouseUp follow in every case while the control is
	/// alive.
	/// </summary>
	private void HandleMouseUp(Point position)
	{
		if (_dragWindow is not null)
		{
			_dragWindow = null;
			return;
		}
		var control = _mouseCapture;
		_mouseCapture = null;
		if (control is null || control.IsDisposed || _windows.Count == 0)
		{
			return;
		}
		var window = _windows[^1];
		var hit = FindControlAt(window, position).GetValueOrDefault();
		var shouldClick = ReferenceEquals(hit.Control, control) && control.Enabled && control is not System.Windows.Forms.ScrollBar;
		var args = shouldClick
			? CreateMouseArgs(window, hit, position)
			: new MouseEventArgs(MouseButtons.Left, 1, -1, -1, 0);
		if (shouldClick)
		{
			var now = Environment.TickCount64;
			// A double click needs the same control, the same cell and the system double-click
			// time; buttons and tool strips never double-click. After a double click the tracking
			// resets, so a third quick click counts as a single click again.
			var doubleClick = !(control is ButtonBase or ToolStrip) && ReferenceEquals(control, _lastClickControl) &&
				position == _lastClickPosition &&
				now - _lastClickTime <= SystemInformation.DoubleClickTime;
			_lastClickControl = doubleClick ? null : control;
			_lastClickPosition = position;
			_lastClickTime = now;
			if (doubleClick)
			{
				_presenters.For(control).HandleDoubleClick(control, hit.Bounds.Size,
					new Point(position.X - hit.Bounds.X, position.Y - hit.Bounds.Y), args);
			}
			else
			{
				_presenters.For(control).HandleClick(control, hit.Bounds.Size,
					new Point(position.X - hit.Bounds.X, position.Y - hit.Bounds.Y), args);
			}
			if (!control.IsDisposed)
			{
				if (_presenters.For(control).UseNativeMouseEvents)
				{
					if (doubleClick)
					{
						Interop.ControlAccess.OnMouseDoubleClick(control, new MouseEventArgs(
							MouseButtons.Left, 2, args.X, args.Y, 0));
					}
					else
					{
						Interop.ControlAccess.OnMouseClick(control, args);
					}
				}
			}
		}
		if (!control.IsDisposed && GetScreenBounds(control) is { } captureBounds)
		{
			_presenters.For(control).HandleMouseUp(control, captureBounds.Size,
				new Point(position.X - captureBounds.X, position.Y - captureBounds.Y));
		}
		if (!control.IsDisposed && _presenters.For(control).UseNativeMouseEvents && RaisesMouseButtonEvents(control))
		{
			Interop.ControlAccess.OnMouseUp(control, args);
		}
	}

	/// <summary>
	/// Buttons, tool strips and grids get no synthetic MouseDown or MouseUp from this class.
	/// </summary>
	private static bool RaisesMouseButtonEvents(Control control) =>
		control is not (ButtonBase or ToolStrip or DataGridView);

	/// <summary>
	/// Converts a cell hit into pixel coordinates inside the control, using the centre of the cell.
	/// With 8x16 pixel cells, the cell 3 columns and 1 row into the control gives (28, 24). The
	/// button is always reported as left, with one click.
	/// </summary>
	private static MouseEventArgs CreateMouseArgs(TextWindow window, HitTarget target, Point position)
	{
		var x = (int)((position.X - target.Bounds.X + 0.5f) * window.Metrics.CellWidth);
		var y = (int)((position.Y - target.Bounds.Y + 0.5f) * window.Metrics.CellHeight);
		return new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
	}

	/// <summary>
	/// Searches windows that are not minimized from top to bottom first, so an open window covering
	/// an icon wins. Minimized icons are checked afterwards.
	/// </summary>
	private TextWindow? FindWindowAt(Point position)
	{
		for (var i = _windows.Count - 1; i >= 0; i--)
		{
			if (_windows[i].State != FormWindowState.Minimized && _windows[i].Bounds.Contains(position))
			{
				return _windows[i];
			}
		}
		return _windows.FirstOrDefault(window => window.State == FormWindowState.Minimized && window.Bounds.Contains(position));
	}

	/// <summary>
	/// Hit targets are recorded in paint order, so scanning from the end finds the topmost painted
	/// control whose visible rectangle contains the point.
	/// </summary>
	private static HitTarget? FindControlAt(TextWindow window, Point position)
	{
		for (var i = window.HitTargets.Count - 1; i >= 0; i--)
		{
			if (window.HitTargets[i].Visible.Contains(position))
			{
				return window.HitTargets[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Maps a change of a form's visibility to showing it modeless or hiding it.
	/// </summary>
	internal void SetFormVisible(Form form, bool visible)
	{
		if (visible)
		{
			ShowCore(form, modal: false);
		}
		else
		{
			HideCore(form);
		}
	}

	/// <summary>
	/// Returns false only when the form is not shown. For a modal window it only sets DialogResult
	/// to Cancel if none is set, and the dialog loop raises the closing events. A modeless form
	/// gets Closing and FormClosing, and unless that is cancelled, Closed, FormClosed and disposal;
	/// its Disposed handler removes the window.
	/// </summary>
	internal bool CloseForm(Form form)
	{
		var window = FindWindow(form);
		if (window is null)
		{
			return false;
		}
		window.CloseReason = CloseReason.UserClosing;
		if (window.Modal)
		{
			if (form.DialogResult == DialogResult.None)
			{
				form.DialogResult = DialogResult.Cancel;
			}
			return true;
		}
		var closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
		Interop.ControlAccess.OnClosing(form, closing);
		Interop.ControlAccess.OnFormClosing(form, closing);
		if (closing.Cancel)
		{
			window.CloseReason = CloseReason.None;
			return true;
		}
		var closed = new FormClosedEventArgs(CloseReason.UserClosing);
		Interop.ControlAccess.OnClosed(form, closed);
		Interop.ControlAccess.OnFormClosed(form, closed);
		form.Dispose();
		return true;
	}

	internal void Activate(Form form)
	{
		if (FindWindow(form) is { } window)
		{
			BringToFront(window);
			SynchronizeState();
		}
	}

	private TextWindow? FindWindow(Form form)
	{
		foreach (var window in _windows)
		{
			if (ReferenceEquals(window.Form, form))
			{
				return window;
			}
		}
		return null;
	}

	private TextWindow ShowCore(Form form, bool modal)
	{
		// Showing a form that is already shown only brings it to front and leaves its modal flag
		// unchanged.
		ObjectDisposedException.ThrowIf(form.IsDisposed, form);
		var wasVisible = FindWindow(form);
		if (wasVisible is not null)
		{
			BringToFront(wasVisible);
			SynchronizeState();
			return wasVisible;
		}
		CloseAllPopups(ToolStripDropDownCloseReason.AppFocusChange);
		// NormalClientSize starts as the form's client size, so GetMetrics can judge the roomy
		// layout before the first state pass.
		var window = new TextWindow(form, _windowSequence++) { Modal = modal, NormalClientSize = form.ClientSize };
		_windows.Add(window);
		// The snapshot is updated right after the window is added, so FindFor already maps the
		// form during its Load handlers.
		UpdateFormSnapshot();
		form.Disposed += OnFormDisposed;
		Interop.ControlAccess.SetVisibleState(form, true);
		// Load runs only the first time the form is shown in any session. The control is created
		// before Load is raised.
		var firstLoad = !s_loadedForms.TryGetValue(form, out _);
		if (firstLoad)
		{
			s_loadedForms.Add(form, form);
			form.CreateControl();
			Interop.ControlAccess.OnLoad(form, EventArgs.Empty);
		}
		// Load handlers may close or dispose the form, so VisibleChanged and Shown are raised only
		// if the window is still present.
		if (IsShown(window))
		{
			Interop.ControlAccess.OnVisibleChanged(form, EventArgs.Empty);
		}
		ApplyWindowStates();
		SynchronizeState();
		if (firstLoad && IsShown(window))
		{
			Interop.ControlAccess.OnShown(form, EventArgs.Empty);
			SynchronizeState();
		}
		return window;
	}

	private void HideCore(Form form)
	{
		// Removes the window without closing or disposing the form, then raises VisibleChanged.
		if (FindWindow(form) is not { } window)
		{
			return;
		}
		RemoveWindow(window);
		Interop.ControlAccess.SetVisibleState(form, false);
		Interop.ControlAccess.OnVisibleChanged(form, EventArgs.Empty);
		SynchronizeState();
	}

	private bool IsShown(TextWindow window) => !window.Form.IsDisposed && _windows.Contains(window);

	/// <summary>
	/// Unhooks Disposed, closes all popups, and drops a pending drag of this window, so later mouse
	/// moves do not touch a removed window.
	/// </summary>
	private void RemoveWindow(TextWindow window)
	{
		window.Form.Disposed -= OnFormDisposed;
		_windows.Remove(window);
		CloseAllPopups(ToolStripDropDownCloseReason.AppFocusChange);
		if (ReferenceEquals(_dragWindow, window))
		{
			_dragWindow = null;
		}
		UpdateFormSnapshot();
	}

	private void UpdateFormSnapshot() => _forms = _windows.Select(window => window.Form).ToArray();

	/// <summary>
	/// Moves a window to the top of the stack. Nothing happens if it is already on top or any
	/// window above it is modal, so a modal dialog stays above everything shown before it.
	/// </summary>
	private void BringToFront(TextWindow window)
	{
		var index = _windows.IndexOf(window);
		if (index < 0 || index == _windows.Count - 1)
		{
			return;
		}
		for (var i = index + 1; i < _windows.Count; i++)
		{
			if (_windows[i].Modal)
			{
				return;
			}
		}
		CloseAllPopups(ToolStripDropDownCloseReason.AppFocusChange);
		_windows.RemoveAt(index);
		_windows.Add(window);
	}

	/// <summary>
	/// Cycles windows by raising the bottom one: with A, B, C and C on top, the order becomes B, C,
	/// A. A modal top window blocks cycling.
	/// </summary>
	private void ActivateNextWindow()
	{
		if (_windows.Count > 1 && !_windows[^1].Modal)
		{
			BringToFront(_windows[0]);
		}
	}

	private void OnFormDisposed(object? sender, EventArgs e)
	{
		if (sender is Form form && FindWindow(form) is { } window)
		{
			RemoveWindow(window);
			SynchronizeState();
		}
	}

	/// <summary>
	/// Serves as the loop condition of ShowDialog, where true ends the loop. A window gone from the
	/// stack ends it at once. Otherwise a set DialogResult raises the closing events, and a
	/// cancelled close resets the result so the dialog keeps running.
	/// </summary>
	private bool CheckCloseDialog(TextWindow window)
	{
		var form = window.Form;
		if (!IsShown(window))
		{
			return true;
		}
		if (form.DialogResult == DialogResult.None)
		{
			return false;
		}
		var closing = new FormClosingEventArgs(window.CloseReason, false);
		Interop.ControlAccess.OnClosing(form, closing);
		Interop.ControlAccess.OnFormClosing(form, closing);
		if (closing.Cancel)
		{
			form.DialogResult = DialogResult.None;
			window.CloseReason = CloseReason.None;
			return false;
		}
		var closed = new FormClosedEventArgs(window.CloseReason);
		Interop.ControlAccess.OnClosed(form, closed);
		Interop.ControlAccess.OnFormClosed(form, closed);
		return true;
	}

	/// <summary>
	/// Brings each window in line with its form after handlers have run: screen size, WindowState
	/// changes, cell metrics, maximized size, layout and presenter preparation. It iterates a copy,
	/// because the minimize branch reorders _windows during the loop and handlers may remove
	/// windows.
	/// </summary>
	private void ApplyWindowStates()
	{
		EnsureScreenSize();
		var orderChanged = false;
		foreach (var window in _windows.ToArray())
		{
			var form = window.Form;
			if (form.IsDisposed || !_windows.Contains(window))
			{
				continue;
			}
			var state = form.WindowState;
			if (state != window.State)
			{
				// Leaving the normal state stores the form's pixel bounds, so a later restore puts
				// the form back there.
				if (window.State == FormWindowState.Normal)
				{
					window.RestoreBounds = form.Bounds;
				}
				window.State = state;
				if (state == FormWindowState.Normal)
				{
					SetPixelBounds(form, window.RestoreBounds);
				}
				else if (state == FormWindowState.Minimized && !window.Modal && _windows.Count > 1 && ReferenceEquals(_windows[^1], window))
				{
					CloseAllPopups(ToolStripDropDownCloseReason.AppFocusChange);
					_windows.Remove(window);
					_windows.Insert(0, window);
					orderChanged = true;
				}
			}
			window.Metrics = GetMetrics(window);
			if (state == FormWindowState.Normal)
			{
				window.NormalClientSize = form.ClientSize;
			}
			else if (state == FormWindowState.Maximized)
			{
				// Bordered forms leave room for their one-cell frame on each side.
				var occupied = form.FormBorderStyle == FormBorderStyle.None ? 0 : 2;
				// The client area fills the screen minus the frame. A bordered form on an 80x25
				// screen gets 78x23 cells, converted to pixels with the window's metrics.
				var maximized = new Size(
					window.Metrics.ToPixelsX(Math.Max(1, _screen.Width - occupied)),
					window.Metrics.ToPixelsY(Math.Max(1, _screen.Height - occupied)));
				if (form.ClientSize != maximized)
				{
					var frame = form.Size - form.ClientSize;
					SetPixelBounds(form, new Rectangle(form.Location, maximized + frame));
				}
			}
			if (state != FormWindowState.Minimized)
			{
				LayoutWindow(window);
				PrepareControls(form, window.Metrics);
			}
		}
		// Reordering changed which window is active, so the form snapshot and the activation state
		// are refreshed after the loop.
		if (orderChanged)
		{
			UpdateFormSnapshot();
			SynchronizeState();
		}
	}

	/// <summary>
	/// Lets each visible control's presenter adjust to the window's metrics, recursing into visible
	/// children only.
	/// </summary>
	private void PrepareControls(Control parent, CellMetrics metrics)
	{
		for (var i = 0; i < parent.Controls.Count; i++)
		{
			var child = parent.Controls[i];
			if (child.Visible)
			{
				_presenters.For(child).Prepare(child, metrics);
				PrepareControls(child, metrics);
			}
		}
	}

	/// <summary>
	/// Keeps the current frame thickness: the client size is the new outer size minus the
	/// difference between the form's size and its client size.
	/// </summary>
	private static void SetPixelBounds(Form form, Rectangle bounds)
	{
		var frame = form.Size - form.ClientSize;
		Interop.ControlAccess.UpdateBounds(form, bounds.X, bounds.Y,
			bounds.Width, bounds.Height,
			bounds.Width - frame.Width, bounds.Height - frame.Height);
	}

	private void ToggleMaximized(TextWindow window)
	{
		window.Form.WindowState = window.Form.WindowState == FormWindowState.Maximized
			? FormWindowState.Normal
			: FormWindowState.Maximized;
	}

	/// <summary>
	/// Modal windows cannot be minimized, and tool windows offer neither minimize nor maximize.
	/// </summary>
	private static bool CanMinimize(TextWindow window) =>
		window.Form is { ControlBox: true, MinimizeBox: true } && !window.Modal && !IsToolWindow(window.Form);

	private static bool CanMaximize(TextWindow window) =>
		window.Form is { ControlBox: true, MaximizeBox: true } && !IsToolWindow(window.Form);

	private static bool IsToolWindow(Form form) =>
		form.FormBorderStyle is FormBorderStyle.FixedToolWindow or FormBorderStyle.SizableToolWindow;

	/// <summary>
	/// Viewport derives the virtual screen size from the terminal size and the configured minimum.
	/// The buffer is resized only when that size changes.
	/// </summary>
	private void EnsureScreenSize()
	{
		var size = Viewport.GetVirtualSize(_terminal.Size, _options.MinimumScreenSize);
		if (_screen.Size != size)
		{
			_screen.Resize(size.Width, size.Height);
		}
	}

	/// <summary>
	/// Chooses roomy or compact cell metrics. Under automatic density, roomy is used only if the
	/// form's normal client size in roomy cells fits with 4 spare columns and 3 spare rows. A form
	/// 70 roomy columns wide fits an 80-column screen but not a 72-column one.
	/// </summary>
	private CellMetrics GetMetrics(TextWindow window)
	{
		var form = window.Form;
		bool FitsRoomy()
		{
			var metrics = CellMetrics.Create(form, _options.CellScale, true);
			var normalSize = window.NormalClientSize == Size.Empty
				? form.ClientSize
				: window.NormalClientSize;
			return metrics.ToColumns(normalSize.Width) + 4 <= _screen.Width &&
				metrics.ToRows(normalSize.Height) + 3 <= _screen.Height;
		}
		var roomy = _options.Density switch
		{
			LayoutDensity.Compact => false,
			LayoutDensity.Roomy => true,
			_ => FitsRoomy(),
		};
		return CellMetrics.Create(form, _options.CellScale, roomy);
	}

	private void LayoutWindow(TextWindow window)
	{
		var form = window.Form;
		// Drop-down forms sit below their owner control, flip above it when they would pass the
		// bottom, are clamped into the screen, and have no frame.
		if (form is ControlDropDownForm drop && GetScreenBounds(drop.OwnerControl) is { } owner)
		{
			var size = drop.CellSize;
			var x = Math.Clamp(owner.Left, 0, Math.Max(0, _screen.Width - size.Width));
			var below = owner.Bottom;
			var y = below + size.Height <= _screen.Height ? below : owner.Top - size.Height;
			y = Math.Clamp(y, 0, Math.Max(0, _screen.Height - size.Height));
			window.ClientArea = window.Bounds = new Rectangle(new Point(x, y), size);
			return;
		}
		var metrics = window.Metrics;
		var maximized = window.State == FormWindowState.Maximized;
		var frameCells = form.FormBorderStyle == FormBorderStyle.None ? 0 : 2;
		var client = maximized
			? new Size(Math.Max(1, _screen.Width - frameCells), Math.Max(1, _screen.Height - frameCells))
			: new Size(
				Math.Max(1, metrics.ToColumns(form.ClientSize.Width)),
				Math.Max(1, metrics.ToRows(form.ClientSize.Height)));
		var outer = new Size(client.Width + frameCells, client.Height + frameCells);
		// A maximized window sits at the origin. Otherwise the window uses its dragged location if
		// there is one, then the form's Left and Top in cells for a manual start position, else it
		// is centred. A 40x12 outer window on an 80x25 screen is centred at (20, 6).
		var origin = maximized
			? Point.Empty
			: window.Location ?? (form.StartPosition == FormStartPosition.Manual
				? new Point(Math.Max(0, metrics.ToColumns(form.Left)), Math.Max(0, metrics.ToRows(form.Top)))
				: new Point(
					Math.Max(0, (_screen.Width - outer.Width) / 2),
					Math.Max(0, (_screen.Height - outer.Height) / 2)));
		window.Bounds = new Rectangle(origin, outer);
		window.ClientArea = new Rectangle(origin.X + (frameCells / 2), origin.Y + (frameCells / 2),
			client.Width, client.Height);
	}

	/// <summary>
	/// Screen bounds of <paramref name="control"/> in virtual text cells.
	/// </summary>
	internal Rectangle? GetScreenBounds(Control control)
	{
		// Returns null when the form is not shown or is minimized. Each presenter gives bounds
		// relative to its parent's content, so the offsets of all ancestors below the form are
		// added, and then the client-area origin.
		var form = control.FindForm();
		if (form is null || FindWindow(form) is not { } window || window.State == FormWindowState.Minimized)
		{
			return null;
		}
		var result = _presenters.For(control).GetCellBounds(control, window.Metrics);
		for (var parent = control.Parent; parent is not null && !ReferenceEquals(parent, form); parent = parent.Parent)
		{
			// Child layout coordinates belong to the parent's content
			// coordinate space, not to the parent's outer window frame.
			result.Offset(_presenters.For(parent).GetCellBounds(parent, window.Metrics).Location);
		}
		result.Offset(window.ClientArea.Location);
		return result;
	}

	internal Point ToScreenCells(Control control, Point point)
	{
		// Converts a pixel point inside the control to screen cells; it returns (0,0) when the
		// control's window is not shown.
		if (control.FindForm() is { } form && FindWindow(form) is { } window &&
			GetScreenBounds(control) is { } origin)
		{
			return new Point(origin.X + window.Metrics.ToColumns(point.X),
				origin.Y + window.Metrics.ToRows(point.Y));
		}
		return default;
	}

	/// <summary>
	/// Converts pixels of the active form to cells, returning the point unchanged when no form is active.
	/// </summary>
	internal Point ToScreenCells(Point point)
	{
		if (ActiveForm is { } form && FindWindow(form) is { } window)
		{
			return new Point(window.Metrics.ToColumns(point.X), window.Metrics.ToRows(point.Y));
		}
		return point;
	}

	/// <summary>Draws the desktop, title bars, controls, dropdowns, and cursor.</summary>
	public void Render()
	{
		// Builds the whole frame from scratch each time. It applies window states, fills the
		// desktop, paints minimized icons, then windows from bottom to top, then popups, and
		// finally presents the visible region.
		VerifyAccess();
		ApplyWindowStates();
		var theme = _options.Theme;
		var screen = new Terminal.Canvas(_screen);
		screen.Fill(theme.DesktopFill, theme.DesktopStyle);
		var active = _windows.Count == 0 ? null : _windows[^1];
		PaintIcons(screen, active);
		Point? cursor = null;
		foreach (var window in _windows)
		{
			if (window.State != FormWindowState.Minimized)
			{
				var result = PaintWindow(screen, window, window == active);
				// Only the top window's caret is kept, because painting any later window resets
				// it. Any open popup hides the caret.
				cursor = window == active ? result : null;
			}
		}
		foreach (var popup in _popups)
		{
			popup.List.Paint(screen, theme);
			cursor = null;
		}

		// The visible region's origin is stored so that the next mouse event can be mapped back to
		// virtual cells.
		var visible = Viewport.GetVisibleRegion(_screen.Size, _terminal.Size);
		_viewportOrigin = visible.Location;
		_renderer.Present(_screen, visible.Location, cursor);
	}

	/// <summary>
	/// Draws minimized windows as a row along the bottom line in creation order, with titles cut to
	/// 20 characters. Each icon's bounds become the cells it covers, so FindWindowAt can hit it,
	/// and the next icon starts one column after it.
	/// </summary>
	private void PaintIcons(Terminal.Canvas canvas, TextWindow? active)
	{
		var theme = _options.Theme;
		var x = 1;
		var y = _screen.Height - 1;
		foreach (var window in _windows.Where(window => window.State == FormWindowState.Minimized).OrderBy(window => window.Sequence))
		{
			var title = window.Form.Text;
			if (title.Length > 20)
			{
				title = title[..20];
			}
			var text = $" {theme.Glyphs.ControlBox} {title} ";
			window.Bounds = new Rectangle(x, y, text.Length, 1);
			window.ClearAreas();
			canvas.DrawText(x, y, text, GetTitleStyle(ReferenceEquals(window, active)));
			x += text.Length + 1;
		}
	}

	private CellStyle GetTitleStyle(bool active)
	{
		var theme = _options.Theme;
		return active
			? new CellStyle(theme.TitleBarText, theme.TitleBarBackground, TextAttributes.None)
			: new CellStyle(theme.InactiveTitleBarText, theme.InactiveTitleBarBackground, TextAttributes.None);
	}

	/// <summary>
	/// Paints one window and returns the caret cell reported while painting its controls, if any.
	/// Title areas and hit targets are rebuilt here, so mouse hit tests use the last painted frame.
	/// </summary>
	private Point? PaintWindow(Terminal.Canvas screen, TextWindow window, bool active)
	{
		var form = window.Form;
		var theme = _options.Theme;
		window.ClearAreas();
		var target = screen.Slice(window.Bounds);
		var fill = StyleMapper.GetStyle(form, theme);
		fill.Attributes = TextAttributes.None;
		target.Fill(' ', fill);

		if (form.FormBorderStyle != FormBorderStyle.None)
		{
			PaintFrame(target, window, active, fill);
		}

		// The shadow is two columns wide on the right and one row high below, shifted one row down
		// and two columns right. It is drawn only for the active window when it is not maximized.
		if (active && theme.Shadow && window.State != FormWindowState.Maximized)
		{
			var bounds = window.Bounds;
			screen.Shade(new Rectangle(bounds.Right, bounds.Top + 1, 2,
				bounds.Height), theme.ShadowStyle);
			screen.Shade(new Rectangle(bounds.Left + 2, bounds.Bottom, bounds.Width - 2, 1), theme.ShadowStyle);
		}

		window.HitTargets.Clear();
		// Only the active window passes the focused control, so other windows draw no focus.
		var context = new PaintContext(_presenters, theme, window.Metrics,
			active ? _focused : null, window.HitTargets, ImageCellAspectRatio);
		context.PaintChildren(form, screen.Slice(window.ClientArea));
		return context.Cursor;
	}

	/// <summary>
	/// Draws the border and the title row. The control-box button takes the left end, and close,
	/// maximize and minimize are added from the right while room remains.
	/// </summary>
	private void PaintFrame(Terminal.Canvas canvas, TextWindow window, bool active, CellStyle style)
	{
		var form = window.Form;
		var glyphs = _options.Theme.Glyphs;
		var origin = window.Bounds.Location;
		var width = window.Bounds.Width;
		var box = form.FormBorderStyle == FormBorderStyle.FixedDialog ? glyphs.DialogBorder : glyphs.WindowBorder;
		canvas.DrawBox(canvas.Bounds, box, style);
		var left = 1;
		var right = width - 1;

		Rectangle DrawTitleButton(int x, char glyph)
		{
			canvas.Set(x, 0, '│', style);
			canvas.Set(x + 1, 0, glyph, style);
			canvas.Set(x + 2, 0, '│', style);
			return new Rectangle(origin.X + x, origin.Y, 3, 1);
		}

		Rectangle AddRightButton(char glyph)
		{
			// The first button at the right border needs 3 cells. Later buttons reuse the left bar
			// of the previous button, so each adds only 2. A button that would leave fewer than 2
			// free cells gets an empty area.
			var buttonWidth = right == width - 1 ? 3 : 2;
			if (right - left < buttonWidth + 2)
			{
				return Rectangle.Empty;
			}
			right -= buttonWidth;
			return DrawTitleButton(right, glyph);
		}

		if (form.ControlBox && right - left >= 3)
		{
			window.ControlBoxArea = DrawTitleButton(left, glyphs.ControlBox);
			left += 3;
			if (glyphs.Close is { } closeGlyph)
			{
				window.CloseArea = AddRightButton(closeGlyph);
			}
			if (CanMaximize(window))
			{
				window.MaximizeArea = AddRightButton(window.State == FormWindowState.Maximized ? glyphs.Restore : glyphs.Maximize);
			}
			if (CanMinimize(window))
			{
				window.MinimizeArea = AddRightButton(glyphs.Minimize);
			}
		}
		if (right > left)
		{
			var title = GetTitleStyle(active);
			canvas.Fill(new Rectangle(left, 0, right - left, 1), ' ', title);
			var text = form.Text;
			// The title keeps a one-cell margin on each side and is centred. With 20 free cells, a
			// 6-character title starts 7 cells in.
			var capacity = right - left - 2;
			if (capacity > 0 && text.Length > 0)
			{
				if (text.Length > capacity)
				{
					text = text[..capacity];
				}
				canvas.DrawText(left + ((right - left - text.Length) / 2), 0, text, title);
			}
			window.TitleArea = new Rectangle(origin.X + left, origin.Y, right - left, 1);
		}
	}

	internal void OpenPopup(Popup popup)
	{
		_popups.Add(popup);
	}

	internal bool HasPopups => _popups.Count > 0;

	/// <summary>
	/// Closes the popup and every popup opened after it. If any of them refuses the reason, none is
	/// closed. After removal, OnClosed is raised innermost first.
	/// </summary>
	internal void ClosePopup(Popup popup, ToolStripDropDownCloseReason reason = ToolStripDropDownCloseReason.AppFocusChange)
	{
		var start = _popups.IndexOf(popup);
		if (start < 0) return;
		var removedPopups = _popups.Skip(start).Reverse().ToArray();
		if (removedPopups.Any(p => !p.CanClose(reason))) return;
		_popups.RemoveRange(start, _popups.Count - start);
		foreach (var closing in removedPopups)
		{
			closing.OnClosed();
		}
	}

	/// <summary>
	/// Closing the first popup also closes every popup nested after it.
	/// </summary>
	internal void CloseAllPopups(ToolStripDropDownCloseReason reason = ToolStripDropDownCloseReason.AppFocusChange)
	{
		if (_popups.Count > 0)
		{
			ClosePopup(_popups[0], reason);
		}
	}

	/// <summary>
	/// Builds the window menu, anchored at the control-box cell. Entries are enabled by window
	/// state: Restore only when minimized or maximized, and Next Window only when there are several
	/// windows and this one is not modal.
	/// </summary>
	private void OpenControlMenu(TextWindow window)
	{
		if (!window.Form.ControlBox)
		{
			return;
		}
		CloseAllPopups();
		var minimized = window.State == FormWindowState.Minimized;
		var maximized = window.State == FormWindowState.Maximized;
		// The labels and the shortcut prefix follow the language of the current UI culture.
		static PopupItem Item(string german, string english, string key, WindowCommand command, bool enabled) =>
			new(Localize(german, english), Localize("Strg+", "Ctrl+") + key, enabled, false, false, command);
		var items = new[]
		{
			Item("Wiederherstellen", "Restore", "F5", WindowCommand.Restore, minimized || maximized),
			Item("Minimieren", "Minimize", "F9", WindowCommand.Minimize, CanMinimize(window) && !minimized),
			Item("Maximieren", "Maximize", "F10", WindowCommand.Maximize, CanMaximize(window) && !maximized),
			PopupItem.Separator,
			Item("Schließen", "Close", "F4", WindowCommand.Close, true),
			Item("Nächstes Fenster", "Next Window", "F6", WindowCommand.Next, _windows.Count > 1 && !window.Modal),
		};
		var anchor = new Rectangle(window.Bounds.X, window.Bounds.Y, 3, 1);
		OpenPopup(new WindowMenuPopup(window, new PopupList(items, anchor, -1, PopupPlacement.Below, 0, 0, false, false)));
	}

	/// <summary>
	/// Runs a window-menu command after closing popups; a window that is no longer shown ignores
	/// it. Minimize and Maximize are ignored when the form does not allow them.
	/// </summary>
	private void Execute(TextWindow window, WindowCommand command)
	{
		CloseAllPopups();
		if (!IsShown(window))
		{
			return;
		}
		switch (command)
		{
		case WindowCommand.Restore:
			// Restore also raises the window, which matters when minimizing has moved it to the
			// bottom of the stack.
			window.Form.WindowState = FormWindowState.Normal;
			BringToFront(window);
			break;
		case WindowCommand.Minimize when CanMinimize(window):
			window.Form.WindowState = FormWindowState.Minimized;
			break;
		case WindowCommand.Maximize when CanMaximize(window):
			window.Form.WindowState = FormWindowState.Maximized;
			break;
		case WindowCommand.Close:
			CloseForm(window.Form);
			break;
		case WindowCommand.Next:
			ActivateNextWindow();
			break;
		}
	}

	private static string Localize(string german, string english) =>
		CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? german : english;

	/// <summary>
	/// Holds one queued delegate and the task it completes. Continuations run asynchronously, so
	/// completing the task does not run awaiting code inside the drain loop.
	/// </summary>
	private sealed class PostedWork
	{
		private readonly Func<object?> _work;
		private readonly bool _rethrowOnUiThread;

		public PostedWork(Func<object?> work, bool rethrowOnUiThread)
		{
			_work = work;
			_rethrowOnUiThread = rethrowOnUiThread;
			Completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
		}

		public TaskCompletionSource<object?> Completion { get; }

		public void Run()
		{
			try
			{
				Completion.TrySetResult(_work());
			}
			catch (Exception exception)
			{
				Completion.TrySetException(exception);
				if (_rethrowOnUiThread)
				{
					// Reading Exception marks the task's exception as observed, so rethrowing here
					// does not also report it as an unobserved task exception.
					_ = Completion.Task.Exception;
					throw;
				}
			}
		}

		/// <summary>
		/// Fails the task with ObjectDisposedException so that awaiting callers do not wait
		/// forever.
		/// </summary>
		public void Cancel() => Completion.TrySetException(new ObjectDisposedException("TerminalSession"));
	}

	private enum WindowCommand { Restore, Minimize, Maximize, Close, Next }

	/// <summary>
	/// Holds the per-form state of a shown window in cell coordinates. This covers the stacking
	/// sequence, modality, close reason, tracked window state, restore bounds, and the areas and
	/// hit targets from the last paint.
	/// </summary>
	private sealed class TextWindow
	{
		public TextWindow(Form form, int sequence)
		{
			Form = form;
			Sequence = sequence;
			HitTargets = new List<HitTarget>();
		}

		public Form Form { get; }
		public int Sequence { get; }
		public bool Modal { get; init; }
		/// <summary>
		/// Set to UserClosing by CloseForm and reported in the dialog's closing events; reset to
		/// None when closing is cancelled.
		/// </summary>
		public CloseReason CloseReason { get; set; }
		public FormWindowState State { get; set; }
		/// <summary>
		/// Pixel bounds of the form, saved when it leaves the normal state and reapplied when it
		/// returns to normal.
		/// </summary>
		public Rectangle RestoreBounds { get; set; }
		public Size NormalClientSize { get; set; }
		/// <summary>
		/// Set by dragging. When it is null, LayoutWindow derives the position from the form.
		/// </summary>
		public Point? Location { get; set; }
		public Rectangle Bounds { get; set; }
		public Rectangle ClientArea { get; set; }
		public CellMetrics Metrics { get; set; }
		public Rectangle ControlBoxArea { get; set; }
		public Rectangle MinimizeArea { get; set; }
		public Rectangle MaximizeArea { get; set; }
		public Rectangle CloseArea { get; set; }
		public Rectangle TitleArea { get; set; }
		public List<HitTarget> HitTargets { get; }

		public void ClearAreas() => ControlBoxArea = MinimizeArea = MaximizeArea = CloseArea = TitleArea = Rectangle.Empty;
	}

	/// <summary>
	/// Popup for the window menu. Accepting an item runs its WindowCommand tag, and the same chords
	/// that open the menu close it again.
	/// </summary>
	private sealed class WindowMenuPopup : Popup
	{
		private readonly TextWindow _window;

		public WindowMenuPopup(TextWindow window, PopupList list) : base(list)
		{
			_window = window;
		}

		public override void Accept(TerminalSession session, int index)
		{
			if (List.Items[index].Tag is WindowCommand command)
			{
				session.Execute(_window, command);
			}
		}

		public override bool HandleKey(TerminalSession session, Keys keyData, char character)
		{
			if (keyData == (Keys.Alt | Keys.Space) || keyData == (Keys.Alt | Keys.Subtract) || keyData == (Keys.Alt | Keys.OemMinus))
			{
				session.ClosePopup(this);
				return true;
			}
			return false;
		}
	}
}
