using System.Diagnostics;
using RENDAREN.Contracts;
using RENDAREN.UI.WinForms;
using Xunit;

namespace RENDAREN.App.Modules.Tests;

public sealed class FindingsTests : IDisposable
{
    static readonly RendarenObjectReference Process = new("process", System.Diagnostics.Process.GetCurrentProcess().Id.ToString(), "test", Environment.MachineName);
    readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-findings-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void Findings_tool_collects_the_findings_of_the_open_views() => Ui.Run(() =>
    {
        using var form = Ui.Start(new SourceModule(
            new("a", "Stopped", DiagnosticSeverity.Error, DiagnosticConfidence.Confirmed, Process, [], new("test-source"))
                { State = DiagnosticFindingState.Active, LastChecked = DateTimeOffset.UtcNow },
            new("b", "Never checked", DiagnosticSeverity.Warning, DiagnosticConfidence.Suspected, Process, [], new("test-source"))
                { State = DiagnosticFindingState.Active }));
        Assert.True(form.Navigate(new("test-source")).Succeeded);
        Assert.True(form.Navigate(new("test-broken")).Succeeded);
        Assert.True(form.Navigate(new("findings")).Succeeded);

        var table = Ui.Find<RendarenResultTable>(form, "sharedFindings");
        Assert.Equal(2, table.TotalRecordCount);
        // Two sources; one of them failed, and one finding was never checked.
        Assert.Equal(string.Format(Strings.Findings_Coverage, 2, 2, 2), table.Notice);
    });

    [Fact]
    public void Support_package_is_created_from_a_finding_with_the_chosen_fields_and_reopened() => Ui.Run(() =>
    {
        string path = Path.Combine(directory, "case.cpssupport");
        using var form = Ui.Start(new SourceModule(
            new DiagnosticFinding("a", "Slow start", DiagnosticSeverity.Warning, DiagnosticConfidence.Suspected, Process,
                [new DiagnosticEvidence("test", Process.Id, "token=abc123", DateTimeOffset.UtcNow)], new("test-source"))
                { State = DiagnosticFindingState.Active, Computer = Environment.MachineName, LastChecked = DateTimeOffset.UtcNow }));
        form.Navigate(new("test-source"));
        form.Navigate(new("findings"));
        string? credential = null, liveObject = null;
        Ui.OnForm<SupportPackageDialog>(dialog =>
        {
            var fields = Ui.Find<DataGridView>(dialog, "supportFields");
            DataGridViewRow Row(string key) => fields.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells[2].Value == key);
            credential = (string)Row("finding.evidence.0.observation").Cells[3].Value;
            liveObject = fields.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[2].Value).FirstOrDefault(key => key.StartsWith("object.properties."));
            Row("finding.title").Cells[0].Value = true;
            Ui.Find<CheckBox>(dialog, "supportConsent").Checked = true;
            FileDialogAnswer.Next(path, dialog);
            Ui.Find<Button>(dialog, "supportSave").PerformClick();
        });
        Ui.Find<Button>(form, "findingSupportPackage").PerformClick();
        Ui.Until(() => File.Exists(path));
        Assert.Equal(Strings.Support_CredentialOmitted, credential);
        Assert.NotNull(liveObject);

        Assert.True(form.Navigate(new("support-package")).Succeeded);
        var view = Ui.All<SupportPackageView>(form).Single();
        FileDialogAnswer.Next(path, form);
        Ui.Find<Button>(view, "supportOpen").PerformClick();
        string text = Ui.Find<TextBox>(view, "supportOfflineContent").Text;
        Assert.Contains("Slow start", text);
        Assert.DoesNotContain("abc123", text);

        using (var zip = new System.IO.Compression.ZipArchive(File.Open(path, FileMode.Open), System.IO.Compression.ZipArchiveMode.Update))
        using (var writer = new StreamWriter(zip.GetEntry("evidence.json")!.Open()))
            writer.Write("{}");
        Assert.Throws<InvalidDataException>(() => view.LoadDiagnostic(path, ""));
    });

    sealed class SourceModule(params DiagnosticFinding[] findings) : IRendarenModule
    {
        public ModuleDescriptor Descriptor { get; } = new("test.findings", "Test", new Version(1, 0));
        public IReadOnlyList<ModuleTool> Tools { get; } = [new("test-source", "Source", "system", "", "?"), new("test-broken", "Broken", "system", "", "?")];
        public void Initialize(ModuleContext context) { }
        public IRendarenView CreateView(string toolId) => new View(toolId == "test-broken" ? null : findings);
        public void Dispose() { }
    }

    sealed class View(IReadOnlyList<DiagnosticFinding>? findings) : IRendarenView, IRendarenDiagnosticFindingSource
    {
        public Control Content { get; } = new Panel();
        public bool CanClose() => true;
        public void Dispose() => Content.Dispose();
        public IReadOnlyList<DiagnosticFinding> Findings => findings ?? throw new InvalidOperationException("source failed");
    }
}
