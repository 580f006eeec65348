/*
 * Shows a message box either through the platform MessageBox or through a custom
 * RendarenDialog-based form. Every public Show overload funnels into ShowCore, filling any omitted
 * enum with its default (zero) value and, for help variants, a HelpInfo. ShowCore hands the prompt
 * to an active RendarenExecution interaction if there is one; otherwise it validates the
 * arguments. It then uses the native box for desktop-only or service options or high contrast
 * outside a terminal, and in all other cases builds a MessageForm. The form handles keys, help
 * requests and a start-up beep before being shown modally and disposed.
 */
using RENDAREN.Cli;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RENDAREN.UI.WinForms;

/// <summary>Theme-aware message box used on desktop and in terminal sessions.</summary>
public static partial class RendarenMessageBox
{
	/// <summary>Shows a message box using the supplied button set.</summary>
	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options, bool displayHelpButton)
		=> ShowCore(null, text, caption, buttons, icon, defaultButton, options, displayHelpButton, null);

	/// <summary>Shows a message box with a help-file button.</summary>
	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options, string helpFilePath)
		=> ShowCore(null, text, caption, buttons, icon, defaultButton, options, true, new HelpInfo(helpFilePath));

	/// <summary>Shows an owned message box with a help-file button.</summary>
	public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options, string helpFilePath)
		=> ShowCore(owner, text, caption, buttons, icon, defaultButton, options, true, new HelpInfo(helpFilePath));

	/// <summary>Shows a message box with context-sensitive help.</summary>
	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options, string helpFilePath, string keyword)
		=> ShowCore(null, text, caption, buttons, icon, defaultButton, options, true, new HelpInfo(helpFilePath, keyword));

	/// <summary>Shows an owned message box with context-sensitive help.</summary>
	public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options, string helpFilePath, string keyword)
		=> ShowCore(owner, text, caption, buttons, icon, defaultButton, options, true, new HelpInfo(helpFilePath, keyword));

	/// <summary>Shows a message box with navigator-based help.</summary>
	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options, string helpFilePath, HelpNavigator navigator)
		=> ShowCore(null, text, caption, buttons, icon, defaultButton, options, true, new HelpInfo(helpFilePath, navigator));

	/// <summary>Shows an owned message box with navigator-based help.</summary>
	public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options, string helpFilePath, HelpNavigator navigator)
		=> ShowCore(owner, text, caption, buttons, icon, defaultButton, options, true, new HelpInfo(helpFilePath, navigator));

	/// <summary>Shows a message box with navigator and parameter help context.</summary>
	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options, string helpFilePath, HelpNavigator navigator, object? param)
		=> ShowCore(null, text, caption, buttons, icon, defaultButton, options, true, new HelpInfo(helpFilePath, navigator, param));

	/// <summary>Shows an owned message box with navigator and parameter help context.</summary>
	public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options, string helpFilePath, HelpNavigator navigator, object? param)
		=> ShowCore(owner, text, caption, buttons, icon, defaultButton, options, true, new HelpInfo(helpFilePath, navigator, param));

	/// <summary>Shows a theme-aware message box in the current local or terminal interaction session.</summary>
	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options)
		=> ShowCore(null, text, caption, buttons, icon, defaultButton, options, false, null);

	/// <summary>Shows a message box using the supplied buttons and icon.</summary>
	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
		=> ShowCore(null, text, caption, buttons, icon, defaultButton, default, false, null);

	/// <summary>Shows a message box using the supplied buttons.</summary>
	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		=> ShowCore(null, text, caption, buttons, icon, default, default, false, null);

	/// <summary>Shows a message box.</summary>
	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
		=> ShowCore(null, text, caption, buttons, default, default, default, false, null);

	/// <summary>Shows an informational message.</summary>
	public static DialogResult Show(string text, string caption)
		=> ShowCore(null, text, caption, default, default, default, default, false, null);

	/// <summary>Shows an informational message.</summary>
	public static DialogResult Show(string text)
		=> ShowCore(null, text, string.Empty, default, default, default, default, false, null);

	/// <summary>Shows an owned theme-aware message box in the current local or terminal interaction session.</summary>
	public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options)
		=> ShowCore(owner, text, caption, buttons, icon, defaultButton, options, false, null);

	/// <summary>Shows an owned message box using the supplied buttons and icon.</summary>
	public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
		=> ShowCore(owner, text, caption, buttons, icon, defaultButton, default, false, null);

	/// <summary>Shows an owned message box using the supplied buttons.</summary>
	public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		=> ShowCore(owner, text, caption, buttons, icon, default, default, false, null);

	/// <summary>Shows an owned message box.</summary>
	public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons)
		=> ShowCore(owner, text, caption, buttons, default, default, default, false, null);

	/// <summary>Shows an owned informational message.</summary>
	public static DialogResult Show(IWin32Window? owner, string text, string caption)
		=> ShowCore(owner, text, caption, default, default, default, default, false, null);

	/// <summary>Shows an owned informational message.</summary>
	public static DialogResult Show(IWin32Window? owner, string text)
		=> ShowCore(owner, text, string.Empty, default, default, default, default, false, null);
	/// <summary>
	/// Called from the dialog's Shown handler with the MessageBoxIcon value cast to the beep type,
	/// and only outside a terminal on Windows.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "MessageBeep")] private static extern bool MessageBeep(uint type);

	/// <summary>
	/// Carries help-file details so one object can serve both the custom form's help request and
	/// the native MessageBox help overloads.
	/// </summary>
	private sealed class HelpInfo(string path)
	{
		private readonly string path = path;
		/// <summary>
		/// Set only by the keyword constructor; the constructors never set it together with
		/// navigator.
		/// </summary>
		private readonly string? keyword;
		/// <summary>
		/// Nullable so that "no navigator" can be told apart from the enum's zero value.
		/// </summary>
		private readonly HelpNavigator? navigator;
		/// <summary>
		/// Only meaningful alongside navigator, which is why its constructor chains through the
		/// navigator constructor.
		/// </summary>
		private readonly object? parameter;

		public HelpInfo(string path, string keyword) : this(path) => this.keyword = keyword;

		public HelpInfo(string path, HelpNavigator navigator)
			: this(path)
			=> this.navigator = navigator;

		/// <summary>
		/// Chains to the navigator constructor, so navigator is set before parameter is assigned.
		/// </summary>
		public HelpInfo(string path, HelpNavigator navigator, object? parameter)
			: this(path, navigator)
			=> this.parameter = parameter;

		/// <summary>
		/// Opens help with the dialog as owner, trying the most specific form first: navigator plus
		/// parameter, then keyword, then the bare file path.
		/// </summary>
		public void Show(Control owner)
		{
			if (navigator is { } value) Help.ShowHelp(owner, path, value, parameter);
			else if (keyword is not null) Help.ShowHelp(owner, path, keyword);
			else Help.ShowHelp(owner, path);
		}

		/// <summary>
		/// Uses the same navigator, keyword, path precedence as Show, but picks the matching
		/// MessageBox.Show overload so the native box shows its own help button.
		/// </summary>
		public DialogResult ShowNative(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options)
		{
			if (navigator is { } value) return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton, options, path, value, parameter);
			if (keyword is not null) return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton, options, path, keyword);
			return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton, options, path);
		}
	}

	/// <summary>
	/// Custom message dialog whose keyboard handling depends on Dismissal, CopyText and Choices,
	/// all of which are set from outside.
	/// </summary>
	private sealed class MessageForm : RendarenDialog
	{
		/// <summary>
		/// Result returned when Escape is pressed; None means Escape is swallowed without closing,
		/// and it also changes the window class style.
		/// </summary>
		internal DialogResult Dismissal { get; set; }
		/// <summary>
		/// Text placed on the clipboard by Ctrl+C or Ctrl+Insert.
		/// </summary>
		internal string CopyText { get; set; } = "";
		/// <summary>
		/// Buttons in arrow-key order; ProcessDialogKey cycles focus through this array.
		/// </summary>
		internal RendarenButton[] Choices { get; set; } = [];

		/// <summary>
		/// Raises HelpRequested at the current cursor position, shared by F1 and any other caller.
		/// </summary>
		internal void RequestHelp() => OnHelpRequested(new HelpEventArgs(Cursor.Position));

		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams value = base.CreateParams;
				// The extra class style is added only when there is no Escape result, so window
				// creation depends on Dismissal being set before the handle exists.
				if (Dismissal == DialogResult.None) value.ClassStyle |= 0x00000200;
				return value;
			}
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == (Keys.Control | Keys.C) || keyData == (Keys.Control | Keys.Insert))
			{
				// Clipboard failures are ignored, and the key counts as handled whether or not
				// copying succeeds.
				try { Clipboard.SetText(CopyText); }
				catch (ExternalException) { }
				return true;
			}
			if (keyData == Keys.F1)
			{
				RequestHelp();
				return true;
			}
			// Escape is always consumed here, so it never reaches base handling even when the
			// dialog cannot be dismissed.
			if (keyData == Keys.Escape)
			{
				if (Dismissal != DialogResult.None)
				{
					DialogResult = Dismissal;
					Close();
				}

				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

		protected override bool ProcessDialogKey(Keys keyData)
		{
			if ((keyData == Keys.Left || keyData == Keys.Right) && ActiveControl is RendarenButton active)
			{
				int index = Array.IndexOf(Choices, active);
				// Wraps in both directions: with 3 choices, Left on index 0 gives (0+2)%3 = 2 and
				// Right on index 2 gives 3%3 = 0. A button not in Choices gives -1 and is skipped,
				// which also avoids a modulo by zero when Choices is empty.
				if (index >= 0) Choices[(index + (keyData == Keys.Right ? 1 : Choices.Length - 1)) % Choices.Length].Focus();
				// The arrow key is consumed even when the focused button is not found.
				return true;
			}
			return base.ProcessDialogKey(keyData);
		}
	}

	/// <summary>
	/// Sequential layout so the struct can be marshaled by reference to SendHelp; Size must hold
	/// Marshal.SizeOf of this struct.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct NativeHelpInfo
	{
		public uint Size;
		public int ContextType;
		public int ControlId;
		public nint Item;
		public nint ContextId;
		public Point Mouse;
	}

	/// <summary>
	/// Imports SendMessageW with the help struct passed by reference; used to forward a help
	/// request to the owner window.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "SendMessageW")]
	private static extern nint SendHelp(nint owner, uint message, nint parameter, ref NativeHelpInfo help);

	/// <summary>
	/// Table panel holding the message content; its Options and text settings are init-only, while
	/// Choices and TerminalLayout can change later.
	/// </summary>
	internal sealed class MessageLayout : TableLayoutPanel
	{
		internal string MessageText { get; init; } = "";
		internal MessageBoxIcon MessageIcon { get; init; }
		internal MessageBoxOptions Options { get; init; }
		internal RendarenButton[] Choices { get; set; } = [];
		internal bool TerminalLayout { get; set; }

		protected override void OnLayout(LayoutEventArgs e)
		{
			// When TerminalLayout is true the base TableLayoutPanel layout never runs, so
			// something else must position the children.
			if (TerminalLayout) return;
			base.OnLayout(e);
		}
	}

	/// <summary>
	/// Central path for every Show overload; showHelp says whether a help button was requested, and
	/// help carries file details when a path was given.
	/// </summary>
	private static DialogResult ShowCore(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options, bool showHelp, HelpInfo? help)
	{
		// An active interaction takes precedence and skips validation entirely; null text or
		// caption become empty, and buttons and the answer are converted by numeric cast between
		// the two enums.
		if (RendarenExecution.Interaction is { } interaction)
			return (DialogResult)interaction.Ask(new UserPrompt(text ?? string.Empty, caption ?? string.Empty, (PromptButtons)buttons));
		// Runs before either display path, so bad enums, an owner or help combined with
		// desktop-only options, or a non-interactive session throw here.
		Validate(owner, buttons, icon, defaultButton, options, showHelp);
		// Outside a terminal, desktop-only or service-notification options and high-contrast mode
		// both fall back to the native box.
		if (!RendarenApplication.IsTerminal && ((options & (MessageBoxOptions.DefaultDesktopOnly | MessageBoxOptions.ServiceNotification)) != 0 || SystemInformation.HighContrast))
		{
			if (help is not null) return help.ShowNative(owner, text, caption, buttons, icon, defaultButton, options);
			// Without a HelpInfo, a requested help button uses the overload that has no owner
			// parameter.
			return showHelp ? MessageBox.Show(text, caption, buttons, icon, defaultButton, options, true) : MessageBox.Show(owner, text, caption, buttons, icon, defaultButton, options);
		}

		// Defaults the owner to the active form so the dialog is owned and the native help
		// forwarding below has a target window.
		owner ??= Form.ActiveForm;
		// The using declaration disposes the dialog after ShowDialog returns.
		using var dialog = Create(owner, text ?? string.Empty, caption ?? string.Empty, buttons, icon, defaultButton, options, showHelp);
		dialog.HelpRequested += (_, e) =>
		{
			// Help file details win; otherwise the request is sent to the owner window only on
			// Windows outside a terminal.
			if (help is not null) help.Show(dialog);
			else if (owner is not null && !RendarenApplication.IsTerminal && OperatingSystem.IsWindows())
			{
				var info = new NativeHelpInfo { Size = (uint)Marshal.SizeOf<NativeHelpInfo>(), ContextType = 1, Item = dialog.Handle, Mouse = Cursor.Position };
				SendHelp(owner.Handle, 0x53, IntPtr.Zero, ref info);
			}
			// Marked handled in every branch, including when no help could be shown.
			e.Handled = true;
		};
		dialog.Shown += (_, _) => { if (!RendarenApplication.IsTerminal && OperatingSystem.IsWindows()) MessageBeep((uint)icon); };
		// Modal call; its result is the value returned by every Show overload on this path.
		return dialog.ShowDialog(owner);
	}

	/// <summary>
	/// Throws on any argument combination the display paths cannot honour, checking enums first,
	/// then options, then the session.
	/// </summary>
	private static void Validate(IWin32Window? owner, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options, bool showHelp)
	{
		// Enum.IsDefined rejects combined or out-of-range values, so undefined casts raise
		// InvalidEnumArgumentException.
		if (!Enum.IsDefined(buttons)) throw new InvalidEnumArgumentException(nameof(buttons), (int)buttons, typeof(MessageBoxButtons));
		if (!Enum.IsDefined(icon)) throw new InvalidEnumArgumentException(nameof(icon), (int)icon, typeof(MessageBoxIcon));
		if (!Enum.IsDefined(defaultButton)) throw new InvalidEnumArgumentException(nameof(defaultButton), (int)defaultButton, typeof(MessageBoxDefaultButton));
		var desktopOnly = (options & (MessageBoxOptions.DefaultDesktopOnly | MessageBoxOptions.ServiceNotification)) != 0;
		// && binds tighter than ||, so this throws when desktop-only options come with either an
		// owner or a help button.
		if (owner is not null && desktopOnly || showHelp && desktopOnly)
			throw new ArgumentException("Desktop notifications cannot specify an owner or help button.", nameof(options));
		// Applies only on Windows outside a terminal, and desktop-only options exempt the call
		// because the native box handles that case.
		if (!SystemInformation.UserInteractive && OperatingSystem.IsWindows() && !desktopOnly && !RendarenApplication.IsTerminal) throw new InvalidOperationException("A message box requires an interactive desktop.");
	}

	/// <summary>
	/// Maps a result to its localized button caption; values 10 and 11 map to the try-again and
	/// continue captions, and any other value falls back to its enum name.
	/// </summary>
	private static string Caption(DialogResult result) => result switch {
		DialogResult.OK => UiStrings.Message_OK, DialogResult.Cancel => UiStrings.Message_Cancel, DialogResult.Yes => UiStrings.Message_Yes, DialogResult.No => UiStrings.Message_No,
		DialogResult.Abort => UiStrings.Message_Abort, DialogResult.Retry => UiStrings.Message_Retry, DialogResult.Ignore => UiStrings.Message_Ignore, (DialogResult)10 => UiStrings.Message_TryAgain,
		(DialogResult)11 => UiStrings.Message_Continue, _ => result.ToString()
	};
}
