/*
 * Edits a package bundle: the left grid lists candidate packages from a local list, which online
 * search results extend, and the right grid is bound to the selected list that becomes the bundle.
 * Present loads a bundle and candidates, then edits to the name, the description, the selection or
 * an override set a dirty flag. That flag makes closing ask whether to save. Icons are fetched
 * lazily for the rows near the visible part of each grid, with a stock application icon drawn
 * until they arrive.
 */
using System.Collections;
using System.ComponentModel;
using RENDAREN.UI.WinForms;
using TextForms;

namespace RENDAREN.WinGet;

public partial class BundleEditorForm: RendarenDialog {
	public BundleEditorForm()
	{
		InitializeComponent();
		// Stops here in the designer so no handlers or data binding run there.
		if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
		{
			return;
		}
		selection.DataSource = selected;
		selected.ListChanged += (_, _) =>
		{
			dirty = true;
			RefreshState();
		};
		nameInput.TextChanged += (_, _) =>
		{
			dirty = true;
			RefreshState();
		};
		// RefreshState is not called here because the description affects no button or counter.
		descriptionInput.TextChanged += (_, _) => dirty = true;
		// ShowOverride sets syncingOverride while it fills this box, so its own text change is not
		// written back to the row.
		overrideInput.TextChanged += (_, _) => ApplyOverride();
		selection.SelectionChanged += (_, _) => ShowOverride();
		searchInput.TextChanged += (_, _) =>
		{
			// Typing drops the online results, so the grid returns to filtering the local list
			// until the next search.
			onlineResults = null;
			FilterAvailable();
		};
		searchInput.KeyDown += async (_, e) =>
		{
			if (e.KeyCode == Keys.Enter)
			{
				e.SuppressKeyPress = true;
				await SearchAsync();
			}
		};
		searchButton.Click += async (_, _) => await SearchAsync();
		addButton.Click += (_, _) => AddSelection();
		candidates.CellDoubleClick += (_, e) =>
		{
			if (e.RowIndex >= 0)
			{
				AddSelection();
			}
		};
		removeButton.Click += (_, _) =>
		{
			// The rows are copied to an array first because removing items changes SelectedRows
			// during the loop.
			foreach (var row in selection.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).OfType<PackageRow>().ToArray())
			{
				selected.Remove(row);
			}
		};
		saveButton.Click += (_, _) => Save();
		queueButton.Click += (_, _) =>
		{
			try
			{
				// Validate throws on a bundle it rejects; its message goes to the status line and
				// the dialog stays open.
				Bundle.Validate();
				DialogResult = DialogResult.OK;
				Close();
			}
			catch (Exception exception)
			{
				status.Text = exception.Message;
			}
		};
		closeButton.Click += (_, _) => Close();
		FormClosing += (_, e) =>
		{
			// Closing after Queue sets DialogResult to OK, so no prompt appears.
			if (!dirty || DialogResult == DialogResult.OK)
			{
				return;
			}
			var response = RendarenMessageBox.Show(this, Strings.Editor_SaveChanges, Strings.Editor_Title,
				MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
			// Closing is cancelled on Cancel, or on Yes when Save fails or its file dialog is
			// dismissed; No closes and discards the edits.
			e.Cancel = response == DialogResult.Cancel || response == DialogResult.Yes && !Save();
		};
		iconPrefetcher = new IconPrefetcher(async row =>
		{
			if (iconLoader is null || row.Icon is not null)
			{
				return;
			}
			var icon = await iconLoader(row.Info);
			// After the await the form may be closing, so the icon is only stored while it is
			// still alive.
			if (!IsDisposed && !lifetime.IsCancellationRequested)
			{
				row.Icon = icon;
			}
		});
		foreach (var grid in new DataGridView[] { candidates, selection })
		{
			grid.CellFormatting += (_, e) =>
			{
				// Header cells (row -1) and text columns keep their normal formatting.
				if (e.RowIndex < 0 || grid.Columns[e.ColumnIndex] is not DataGridViewImageColumn)
				{
					return;
				}
				e.Value = (grid.Rows[e.RowIndex].DataBoundItem as PackageRow)?.Icon ?? fallbackIcon;
				e.FormattingApplied = true;
			};
			grid.DataBindingComplete += (_, _) => Prefetch();
			grid.Scroll += (_, _) => Prefetch();
			grid.SizeChanged += (_, _) => Prefetch();
			grid.SelectionChanged += (_, _) => RefreshState();
			GridCopy.Attach(grid);
		}
		Shown += (_, _) => Prefetch();
	}

	/// <summary>
	/// Built fresh on each read from the trimmed name and the selected rows in grid order, carrying
	/// each row's installer override.
	/// </summary>
	public PackageBundle Bundle => new(
		1,
		nameInput.Text.Trim(),
		selected.Select(r => new BundlePackage(r.Id, r.Name, r.Info.Source) { InstallerOverride = r.Info.InstallerOverride }).ToArray()) {
			Description = descriptionInput.Text.Trim(),
		};

	public void Present(PackageBundle bundle, IEnumerable<PackageInfo> packages,
		Func<PackageInfo, Task<Image>> loadIcon = null)
	{
		iconLoader = loadIcon;
		nameInput.Text = bundle.Name;
		descriptionInput.Text = bundle.Description;
		available.Clear();
		// Packages with an empty Source are dropped, and duplicates by Source and Id, ignoring
		// case, keep their first entry.
		available.AddRange(packages.Where(p => p.Source.Length > 0).DistinctBy(Key, StringComparer.OrdinalIgnoreCase));
		selected.Clear();
		// Each bundle entry reuses the matching available package, or else a stub with empty
		// fields, and keeps the bundle's override.
		AddPackages(bundle.Packages.Select(p =>
			(available.FirstOrDefault(a => Key(a).Equals($"{p.Source}\n{p.Id}", StringComparison.OrdinalIgnoreCase)) ??
				new PackageInfo(p.Id, p.Name, "", "", "", p.Source, false, false)) with {
				InstallerOverride = p.InstallerOverride,
			}));
		FilterAvailable();
		status.Text = Strings.Editor_Ready;
		// The text and list changes above have set dirty, so it is cleared after loading.
		dirty = false;
		RefreshState();
		ShowOverride();
	}

	private void ShowOverride()
	{
		syncingOverride = true;
		try
		{
			var rows = selection.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).OfType<PackageRow>().ToArray();
			overrideInput.Enabled = rows.Length == 1;
			overrideInput.Text = rows.Length == 1 ? rows[0].Info.InstallerOverride : "";
			overrideHint.Text = rows.Length switch {
				0 => Strings.Override_None,
				1 => Strings.Override_One,
				_ => Strings.Override_Many,
			};
		}
		finally
		{
			syncingOverride = false;
		}
	}

	private void ApplyOverride()
	{
		if (syncingOverride || selection.SelectedRows.Count != 1 ||
			selection.SelectedRows[0].DataBoundItem is not PackageRow row)
		{
			return;
		}
		// Info is replaced with a copy holding the trimmed text rather than being changed in
		// place.
		row.Info = row.Info with { InstallerOverride = overrideInput.Text.Trim() };
		dirty = true;
	}

	internal void AddPackages(IEnumerable<PackageInfo> packages)
	{
		var existing = selected.Select(r => Key(r.Info)).ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (var package in packages.Where(p => p.Source.Length > 0))
		{
			// The limit is checked before each package: with 499 selected and three new ones, the
			// first is added and the second stops the loop.
			if (selected.Count >= 500)
			{
				status.Text = Strings.Editor_Limit;
				break;
			}
			if (existing.Add(Key(package)))
			{
				selected.Add(new PackageRow(package, ""));
			}
		}
		RefreshState();
	}

	/// <summary>
	/// The newline separator keeps Source "ab" with Id "c" apart from Source "a" with Id "bc".
	/// </summary>
	private static string Key(PackageInfo package)
		=> $"{package.Source}\n{package.Id}";

	private void AddSelection()
	{
		// Rows are ordered by grid index, so they are added in the order the grid shows them and
		// not in the order they were clicked.
		AddPackages(candidates.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index)
			.Select(r => r.DataBoundItem).OfType<PackageRow>().Select(r => r.Info));
		FilterAvailable();
	}

	private void FilterAvailable()
	{
		var query = searchInput.Text.Trim();
		// Online results are shown unfiltered; otherwise local packages are matched on name, id
		// and publisher, ignoring case.
		candidates.DataSource = new BindingList<PackageRow>((onlineResults ?? available)
			.Where(p => onlineResults is not null || query.Length == 0 ||
				($"{p.Name} {p.Id} {p.Publisher}").Contains(query, StringComparison.OrdinalIgnoreCase))
			.OrderBy(p => p.Name).Select(p => new PackageRow(p, "")).ToList());
		candidateCount.Text = string.Format(Strings.Editor_Candidates, candidates.RowCount);
		RefreshState();
	}

	private async Task SearchAsync()
	{
		if (searchInput.Text.Trim().Length < 2)
		{
			status.Text = Strings.Editor_SearchTooShort;
			return;
		}
		// A newer search cancels the older one, and linking to lifetime cancels it when the form
		// is disposed.
		searchCancellation?.Cancel();
		using var cts = searchCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
		var query = searchInput.Text.Trim();
		loading = true;
		searchButton.Enabled = false;
		status.Text = Strings.Editor_Searching;
		try
		{
			var result = await PackageAgent.SearchAsync(query, cts.Token);
			if (IsDisposed || cts.IsCancellationRequested)
			{
				return;
			}
			var keys = available.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
			// Results are merged into the local list even if the query has changed, so later local
			// filtering still finds them.
			available.AddRange(result.Where(p => keys.Add(Key(p))));
			// If the text changed during the search, these results are not shown.
			if (searchInput.Text.Trim() != query)
			{
				return;
			}
			onlineResults = result;
			FilterAvailable();
			status.Text = string.Format(Strings.Editor_Found, result.Count);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exception)
		{
			if (!IsDisposed)
			{
				status.Text = Strings.Search_Failed + " " + exception.Message;
			}
		}
		finally
		{
			// Only the latest search resets the loading state, so an older search that ends late
			// leaves the newer search's state alone.
			if (ReferenceEquals(searchCancellation, cts))
			{
				searchCancellation = null;
				loading = false;
				if (!IsDisposed)
				{
					searchButton.Enabled = true;
				}
			}
		}
	}

	private bool Save()
	{
		try
		{
			var bundle = Bundle;
			bundle.Validate();
			using var dialog = new SaveFileDialog {
				Filter = Strings.Bundle_Filter + " (*.cpsbundle.json)|*.cpsbundle.json",
				DefaultExt = "cpsbundle.json",
				FileName = filePath ?? "Software.cpsbundle.json",
			};
			if (dialog.ShowDialog(this) != DialogResult.OK)
			{
				return false;
			}
			bundle.Write(dialog.FileName);
			filePath = dialog.FileName;
			// Dirty is cleared only after the write succeeds, and true tells FormClosing it may
			// close.
			dirty = false;
			status.Text = Strings.Editor_Saved + " " + filePath;
			return true;
		}
		catch (Exception exception)
		{
			status.Text = Strings.Editor_SaveFailed + " " + exception.Message;
			return false;
		}
	}

	private void RefreshState()
	{
		selectionCount.Text = string.Format(Strings.Editor_Selection, selected.Count);
		emptyHint.Visible = selected.Count == 0;
		saveButton.Enabled = queueButton.Enabled = selected.Count > 0 && !string.IsNullOrWhiteSpace(nameInput.Text);
		removeButton.Enabled = selection.SelectedRows.Count > 0;
		// Add is enabled only if at least one selected candidate is not already in the bundle.
		addButton.Enabled = candidates.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem)
			.OfType<PackageRow>().Any(r => !selected.Any(s => Key(s.Info).Equals(Key(r.Info), StringComparison.OrdinalIgnoreCase)));
		// While a search runs, its "searching" status is not replaced by the empty message.
		if (!loading && selected.Count == 0)
		{
			status.Text = Strings.Editor_Empty;
		}
		if (selected.Count == 0)
		{
			ShowOverride();
		}
	}

	private void Prefetch()
	{
		// No icons are requested when the form cannot dispatch, is disposed or is closing.
		if (!RendarenApplication.CanDispatch(this) || IsDisposed || lifetime.IsCancellationRequested)
		{
			return;
		}
		// Takes a window of rows starting at the first displayed row, with a count of at least
		// one, from both grids and requests icons only for rows that have none yet.
		iconPrefetcher?.Request((from grid in new DataGridView[] { selection, candidates }
			from index in IconPrefetcher.Window(Math.Max(0, grid.FirstDisplayedScrollingRowIndex),
				Math.Max(1, grid.DisplayedRowCount(false)), grid.RowCount)
			select grid.Rows[index].DataBoundItem)
			.OfType<PackageRow>().Where(r => r.Icon is null));
	}
}
