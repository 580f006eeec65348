/*
 * Drives MainForm and its AdminView on the one UI thread that Scratch.Ui provides. Buttons are
 * found by Name through the recursive Controls walk and clicked. Application.DoEvents is then
 * pumped in a polling loop until the asynchronous result shows or a deadline passes. The last test
 * calls SysinternalsFindingEvidence.Plans directly, without a window.
 */
using Xunit;

namespace RENDAREN.Admin.Tests;

public class ViewTests
{
    [Fact]
    public void WindowRunsTheSelectedCheckAndListsItsProblems()
    {
        Scratch.Ui(() =>
        {
            using var form = new MainForm();
            form.SelectRecipe("storage");
            form.Show();
            var all = Controls(form).ToArray();
            var grid = all.OfType<DataGridView>().Single(g => g.Name == "findings");

            all.OfType<Button>().Single(b => b.Name == "run").PerformClick();
            // Polls every 20 ms for up to a minute. DoEvents lets the check's completion reach the
            // grid on this thread.
            for (var deadline = DateTime.UtcNow.AddMinutes(1); grid.Rows.Count == 0 && DateTime.UtcNow < deadline; Thread.Sleep(20))
                Application.DoEvents();

            // The status filter starts at "Problems": the volume with enough space is hidden, the disk health that cannot be read here is not.
            var row = Assert.Single(grid.Rows.Cast<DataGridViewRow>());
            Assert.Equal("Disk health", ((Finding)row.DataBoundItem).Check);
            Assert.True(all.OfType<Button>().Single(b => b.Name == "export").Enabled);
        });
    }

    [Fact]
    public void EvidenceButtonOfAServiceFindingReportsTheFailedCaptureOffWindows()
    {
        Scratch.Ui(() =>
        {
            using var form = new MainForm();
            form.Show();
            var view = Controls(form).OfType<AdminView>().Single();
            var finding = new Finding("Spooler", "Warning", "stopped", "start", new() { ["ServiceName"] = "Spooler", ["ScmFailures"] = "2" }, RecipeId: "services");
            // The findings are injected through the private field results and the private method
            // FilterFindings, so the grid shows them without running a check. Renaming either
            // member breaks this test only at run time.
            typeof(AdminView).GetField("results", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(view, new[] { finding });
            typeof(AdminView).GetMethod("FilterFindings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(view, null);
            // A modal dialog shown by the click runs its own message loop, which blocks
            // PerformClick. The timer keeps ticking inside that loop, records the dialog's title
            // and closes it. ToArray copies OpenForms first, because closing a form changes that
            // collection.
            var dialogs = new System.Windows.Forms.Timer { Interval = 100 };
            var shown = "";
            dialogs.Tick += (_, _) => { foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Modal).ToArray()) { shown = dialog.Text; dialog.Close(); } };
            dialogs.Start();

            Controls(view).OfType<Button>().Single(b => b.Name == "sysinternals_accesschk").PerformClick();
            var panel = Controls(view).Single(c => c.Name == "sysinternalsEvidencePanel");
            for (var deadline = DateTime.UtcNow.AddSeconds(30); shown.Length == 0 && DateTime.UtcNow < deadline; Thread.Sleep(20))
                Application.DoEvents();
            dialogs.Dispose();

            Assert.Equal("Read-only evidence", shown);
            Assert.Contains("available only on Windows", Controls(panel).Single(c => c.Name == "sysinternalsEvidenceInterpretation").Text);
        });
    }

    [Fact]
    public void ARegistryFindingInTheUsersHiveOffersSysmonEvidence()
    {
        var finding = new Finding("Command Processor AutoRun", "Warning", "set", "check", new()
        {
            ["RegistryPath"] = @"HKU:\S-1-5-21-1000\Software\Microsoft\Command Processor", ["ValueName"] = "AutoRun", ["Category"] = "CommandAutoRun",
        }, RecipeId: "registry-integrity");

        // A path in the users' hive, keyed by a SID, must still offer the sysmon plan.
        Assert.Contains(SysinternalsFindingEvidence.Plans(finding), p => p.ToolId == "sysmon");
    }

    /// <summary>
    /// Depth first: each control is yielded before its own descendants.
    /// </summary>
    internal static IEnumerable<Control> Controls(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(c => Controls(c).Prepend(c));
}
