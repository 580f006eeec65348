using RENDAREN.UI.WinForms;
using System.Collections.Generic;

namespace RENDAREN.MSInfo;

/// <summary>Stand-alone host for <see cref="SystemHistoryView"/>.</summary>
public sealed class SystemHistoryForm : RendarenDialog
{
	/// <summary>Creates a stand-alone history window.</summary>
	public SystemHistoryForm() : this(null, null) { }

	/// <summary>Creates a history window with an optional software provider and navigation callback.</summary>
	public SystemHistoryForm(SystemHistoryStore? store = null, Func<CancellationToken, Task<IReadOnlyList<HistoryObject>>>? software = null, Func<HistoryNavigation, bool>? navigate = null)
	{
		Text = Strings.History_Title;
		Size = new Size(1100, 700);
		MinimumSize = new Size(800, 600);
		StartPosition = FormStartPosition.CenterParent;
		var view = new SystemHistoryView(store, software, navigate) { Dock = DockStyle.Fill };
		view.Navigated += (_, _) => Close();
		Controls.Add(view);
	}
}
