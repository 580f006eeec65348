/*
 * Searches every object provider for a text, lists the hits, and inspects one hit through the
 * provider whose TypeId matches the reference's type, showing its properties and relations in a
 * second table. Search puts the rows of all providers into one table and turns a provider's
 * exception into a notice line instead of stopping. Inspect stores the snapshot in Current, which
 * the support button reads. Each row keeps its reference in a hidden context column, so activating
 * a relation row inspects that target in turn. The provider list is read anew through the delegate
 * on each search and inspect.
 */
using System.Data;
using RENDAREN.Contracts;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

// Finds objects through every provider, shows one object's properties and relations, and hands the
// inspected object to the support package.
internal sealed class ObjectInspectorView : UserControl, IRendarenView, IPaletteAware
{
    private readonly Func<IReadOnlyList<IRendarenObjectProvider>> providers;
    private readonly RendarenTextBox query = new() { Name = "inspectorQuery", Width = 320 };
    private readonly RendarenToolbarButton search = new() { Name = "inspectorSearch", Text = Strings.Inspector_Search };
    /// <summary>
    /// Starts disabled; Inspect enables it only while a snapshot is held.
    /// </summary>
    private readonly RendarenToolbarButton supportButton = new() { Name = "inspectorSupportPackage", Text = Strings.Support_Create, Enabled = false };
    private readonly RendarenResultTable results = new() { Name = "inspectorResults" };
    private readonly RendarenResultTable details = new() { Name = "inspectorObject" };
    internal RendarenObjectSnapshot? Current { get; private set; }

    internal ObjectInspectorView(Func<IReadOnlyList<IRendarenObjectProvider>> providers, Action<SupportRequest>? support = null)
    {
        this.providers = providers;
        Dock = DockStyle.Fill;
        query.PlaceholderText = Strings.Inspector_SearchHint;
        FlowLayoutPanel bar = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        bar.Controls.Add(query);
        bar.Controls.Add(search);
        // Without a support callback the button is still created and enabled or disabled, but it
        // is never shown.
        if (support is not null) bar.Controls.Add(supportButton);
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Percent, 45));
        layout.RowStyles.Add(new(SizeType.Percent, 55));
        layout.Controls.Add(results, 0, 0);
        layout.Controls.Add(details, 0, 1);
        Controls.Add(layout);
        Controls.Add(bar);
        search.Click += (_, _) => Search(query.Text);
        // SuppressKeyPress keeps the text box from handling the Enter key further.
        query.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Search(query.Text); } };
        // Only rows whose context column holds a reference can be inspected.
        results.RecordActivated += (_, _) => { if (results.SelectedTag is RendarenObjectReference reference) Inspect(reference); };
        // Property rows carry DBNull as context, so activating them does nothing; relation rows
        // carry their target.
        details.RecordActivated += (_, _) => { if (details.SelectedTag is RendarenObjectReference reference) Inspect(reference); };
        supportButton.Click += (_, _) => { if (Current is { } snapshot) support?.Invoke(new(snapshot.Reference, Snapshot: snapshot)); };
    }

    internal void Search(string text)
    {
        DataTable data = Table("inspector-results", Strings.Inspector_Type, Strings.Inspector_Name, Strings.Inspector_Id, Strings.Inspector_Source);
        List<string> errors = [];
        foreach (IRendarenObjectProvider provider in providers())
        {
            try
            {
                // Rows are added as they arrive, so a provider that throws partway keeps its
                // earlier hits next to its error line.
                foreach (RendarenObjectReference reference in provider.Search(text))
                    data.Rows.Add(provider.TypeName, reference.Name, reference.Id, reference.Source, reference);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                errors.Add(string.Format(Strings.Inspector_ProviderFailed, provider.TypeName, error.Message));
            }
        }
        // The joined error text is empty when no provider failed.
        results.SetRecords(data, string.Join(Environment.NewLine, errors));
        results.Notice = string.Join(Environment.NewLine, errors);
    }

    internal void Inspect(RendarenObjectReference reference)
    {
        // The first provider whose TypeId matches the type, ignoring case, is used; with none, the
        // snapshot stays null and the notice stays Inspector_NotAvailable.
        IRendarenObjectProvider? provider = providers().FirstOrDefault(p => p.TypeId.Equals(reference.Type, StringComparison.OrdinalIgnoreCase));
        RendarenObjectSnapshot? snapshot = null;
        string notice = Strings.Inspector_NotAvailable;
        // A missing provider yields null without throwing, so the catch runs only with a provider
        // set, which the provider! in the catch relies on.
        try { snapshot = provider?.Inspect(reference); }
        catch (Exception error) when (error is not OutOfMemoryException) { notice = string.Format(Strings.Inspector_ProviderFailed, provider!.TypeName, error.Message); }
        // A failed inspect still replaces Current, which clears the previous snapshot and disables
        // the support button.
        Current = snapshot;
        supportButton.Enabled = snapshot is not null;
        DataTable data = Table("inspector-object", Strings.Inspector_Property, Strings.Inspector_Value);
        // The group prefixes the name: group "Memory" and name "Peak" give "Memory / Peak"; an
        // empty group gives only the name.
        foreach (RendarenObjectProperty property in snapshot?.Properties ?? [])
            data.Rows.Add(property.Group.Length == 0 ? property.Name : property.Group + " / " + property.Name, property.Value, DBNull.Value);
        // The target is shown as "Name (Type: Id)", for example "svchost #12 (thread: 4/12)".
        foreach (RendarenObjectRelation relation in snapshot?.Relations ?? [])
            data.Rows.Add(relation.Kind, $"{relation.Target.Name} ({relation.Target.Type}: {relation.Target.Id})", relation.Target);
        // The snapshot's reference is preferred because it can carry a newer name than the
        // requested one.
        details.SetRecords(data, (snapshot?.Reference ?? reference).ToRendarenUri());
        details.Notice = snapshot is null ? notice : "";
    }

    /// <summary>
    /// Builds string columns c0, c1 and so on with the given captions, then a last object column
    /// "__context". Callers add rows as captions first and context last, so a row array must follow
    /// this order.
    /// </summary>
    private static DataTable Table(string name, params string[] captions)
    {
        DataTable data = new(name);
        for (int i = 0; i < captions.Length; i++) data.Columns.Add(new DataColumn("c" + i, typeof(string)) { Caption = captions[i] });
        data.Columns.Add("__context", typeof(object));
        return data;
    }

    public Control Content => this;
    public bool CanClose() => true;
    public void ApplyPalette(ThemePalette palette)
    {
        BackColor = palette.Surface;
        ForeColor = palette.Text;
        results.ApplyPalette(palette);
        details.ApplyPalette(palette);
        PaletteControls.Apply(query, palette);
        PaletteControls.Apply(search, palette);
        PaletteControls.Apply(supportButton, palette);
    }
}
