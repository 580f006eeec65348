using System.Diagnostics;
using RENDAREN.Contracts;
using RENDAREN.UI.WinForms;
using Xunit;

namespace RENDAREN.App.Modules.Tests;

public sealed class InspectorTests
{
    static readonly string Pid = Process.GetCurrentProcess().Id.ToString();

    [Fact]
    public void Inspector_lists_processes_and_inspects_one_and_its_file() => Ui.Run(() =>
    {
        using var form = Ui.Start();
        Assert.True(form.Navigate(new("inspector")).Succeeded);
        var inspector = Ui.All<ObjectInspectorView>(form).Single();
        var results = Ui.Find<RendarenResultTable>(inspector, "inspectorResults");
        inspector.Search("");
        Assert.True(results.TotalRecordCount > 1);
        Assert.Equal("", results.Notice);
        inspector.Search(Pid);
        Assert.Equal(1, results.TotalRecordCount);

        inspector.Inspect((RendarenObjectReference)results.SelectedTag!);
        Assert.Contains(inspector.Current!.Properties, p => p.Name == "PID" && p.Value == Pid);
        inspector.Inspect(inspector.Current.Relations.Single(r => r.Kind == "File").Target);
        Assert.Equal("file", inspector.Current!.Reference.Type);
    });

    [Fact]
    public void Objects_that_are_gone_or_whose_provider_fails_are_reported() => Ui.Run(() =>
    {
        var inspector = new ObjectInspectorView(() => [new ProcessObjectProvider(), new FailingProvider()], _ => { });
        using var host = Ui.Host(inspector);
        var details = Ui.Find<RendarenResultTable>(inspector, "inspectorObject");
        inspector.Inspect(new("process", int.MaxValue.ToString(), "gone", Environment.MachineName));
        Assert.Null(inspector.Current);
        Assert.Equal(Strings.Inspector_NotAvailable, details.Notice);
        Assert.False(Ui.Find<Button>(inspector, "inspectorSupportPackage").Enabled);

        inspector.Search(Pid);
        Assert.Equal(1, Ui.Find<RendarenResultTable>(inspector, "inspectorResults").TotalRecordCount);
        Assert.Contains("broken", Ui.Find<RendarenResultTable>(inspector, "inspectorResults").Notice);
    });

    [Fact]
    public void A_thread_whose_process_is_gone_is_reported_as_not_available() => Ui.Run(() =>
    {
        var inspector = new ObjectInspectorView(() => [new ThreadObjectProvider()], _ => { });
        using var host = Ui.Host(inspector);
        inspector.Inspect(new("thread", int.MaxValue + "/1", "gone", Environment.MachineName));
        Assert.Null(inspector.Current);
        Assert.Equal(Strings.Inspector_NotAvailable, Ui.Find<RendarenResultTable>(inspector, "inspectorObject").Notice);
    });

    sealed class FailingProvider : IRendarenObjectProvider
    {
        public string TypeId => "broken";
        public string TypeName => "broken";
        public IReadOnlyList<RendarenObjectReference> Search(string query, int maxResults = 50) => throw new InvalidOperationException("no access");
        public RendarenObjectSnapshot Inspect(RendarenObjectReference reference) => throw new InvalidOperationException("no access");
    }
}
