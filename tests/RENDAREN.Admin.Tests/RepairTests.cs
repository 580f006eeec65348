/*
 * Drives repairs through the one shared RepairTransactions journal against the registry. Each test
 * checks both the changed value and the journaled transaction. Execute applies a list of repair
 * steps, Read lists the transactions, and Undo rolls one back. SmbSigningPolicy reads the signing
 * value back as a finding. Each test clears the value it touches before it starts and again in
 * finally, so a failed assertion leaves nothing behind for the next test.
 */
using System.Net;
using Microsoft.Win32;
using RENDAREN.Admin.Repairs;
using Xunit;

namespace RENDAREN.Admin.Tests;

// Repairs write Mono's emulated registry (files under /etc/mono/registry or ~/.mono/registry); each test puts its values back.
public class RepairTests
{
    private const string Server = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The journal is shared by every test, so transactions pile up, and tests find theirs by Id or
    /// Reason, never by position.
    /// </summary>
    private static readonly RepairTransactions Store = RepairTransactions.Default;

    private static RegistryValueRepair RequireSigning() => new(RegistryHive.LocalMachine, Server, "RequireSecuritySignature", RegistryValueKind.DWord, 1, false);
    /// <summary>
    /// Index 0 is the server policy, since the SMB findings list server before client.
    /// </summary>
    private static string ServerSigning() => SmbSigningPolicy.GetLocalFindings()[0].Facts!["ConfiguredState"];
    /// <summary>
    /// The key may be absent, hence the null check; passing false keeps DeleteValue from throwing
    /// when the value is missing.
    /// </summary>
    private static void ClearSigning() => Registry.LocalMachine.OpenSubKey(Server, true)?.DeleteValue("RequireSecuritySignature", false);

    [Fact]
    public void SmbSigningRepairIsJournaledAndUndone()
    {
        ClearSigning();
        try
        {
            var result = Store.Execute("SMB signing (server)", "Require signing", [RequireSigning()], CancellationToken.None, "not set");

            Assert.Equal(RepairStatus.Succeeded, result.Status);
            Assert.Equal("Required", ServerSigning());
            var journaled = Assert.Single(Store.Read(), t => t.Id == result.Id);
            // The step's target is recorded as the hive abbreviation, key path and value name.
            Assert.Equal(@"HKLM\" + Server + @"\RequireSecuritySignature", journaled.Steps[0].Target);
            Assert.Equal(RepairStatus.Succeeded, journaled.Steps[0].Status);

            var undone = Store.Undo(result.Id);
            Assert.True(undone.Steps[0].Rollbacks.Single().Succeeded);
            // Undo deletes the value again, since there was none before the repair, so the policy
            // reads back as NotExplicit.
            Assert.Equal("NotExplicit", ServerSigning());
            Assert.True(Assert.Single(Store.Read(), t => t.Id == result.Id).Steps[0].Rollbacks.Single().Succeeded);
            // Once a transaction is restored, both a second Undo and a Purge are refused.
            Assert.Throws<InvalidOperationException>(() => Store.Undo(result.Id));
            Assert.Throws<InvalidOperationException>(() => Store.Purge(result.Id));
        }
        finally { ClearSigning(); }
    }

    [Fact]
    public void FailedStepRollsBackTheStepsBeforeIt()
    {
        ClearSigning();
        try
        {
            // No service manager here: the second step fails, so the first is put back.
            var result = Store.Execute("SMB signing", "Require signing, start Spooler", [RequireSigning(), new ServiceStartRepair("Spooler")], CancellationToken.None);

            Assert.Equal(RepairStatus.Failed, result.Status);
            Assert.Equal(RepairStatus.Failed, result.Steps[1].Status);
            Assert.NotNull(result.Steps[1].Error);
            // The first step succeeded and was then rolled back, leaving the policy as it was
            // before.
            Assert.True(result.Steps[0].Rollbacks.Single().Succeeded);
            Assert.Equal("NotExplicit", ServerSigning());
        }
        finally { ClearSigning(); }
    }

    [Fact]
    public async Task StartupEntryOfAFindingIsRemovedOnlyWhileUnchangedAndCanBeRestored()
    {
        const string target = "/nonexistent/rendaren-test.exe";
        const string command = "\"" + target + "\" /min";
        // Written as ExpandString, so the restore below can be checked to keep the value kind and
        // not just the text.
        using (var key = Registry.CurrentUser.CreateSubKey(Run)) key.SetValue("RendarenTest", command, RegistryValueKind.ExpandString);
        try
        {
            var action = new CheckAction("remove", "Remove entry", "Repair-RemoveStartupEntry", new()
                { ["Hive"] = "CurrentUser", ["Key"] = Run, ["ValueName"] = "RendarenTest", ["Command"] = command, ["Target"] = target });
            var finding = new Finding("RendarenTest", "Warning", "missing", "remove", RecipeId: "startup", Actions: [action]);
            var none = new Dictionary<string, NetworkCredential>();

            // A copy whose expected Command differs from the registry must be refused, and the
            // entry must stay untouched.
            var changed = action with { Arguments = new(action.Arguments!) { ["Command"] = "other.exe" } };
            await Assert.ThrowsAsync<InvalidOperationException>(() => DiagnosticRunner.RunActionAsync("startup", changed, none, CancellationToken.None, finding));
            Assert.Equal(command, Value());

            // From the health report the action goes to the check that owns the function.
            var output = await DiagnosticRunner.RunActionAsync("health", action, none, CancellationToken.None, finding);
            Assert.Null(Value());
            // The journaled transaction is found by its Reason text, and the action's output must
            // quote its id.
            var entry = Assert.Single(Store.Read(), t => t.Reason == "Remove entry · remove");
            Assert.Contains(entry.Id.ToString(), output);

            Store.Undo(entry.Id);
            Assert.Equal(command, Value());
            using var restored = Registry.CurrentUser.OpenSubKey(Run)!;
            Assert.Equal(RegistryValueKind.ExpandString, restored.GetValueKind("RendarenTest"));
        }
        finally { Registry.CurrentUser.OpenSubKey(Run, true)?.DeleteValue("RendarenTest", false); }

        static string? Value()
        {
            using var key = Registry.CurrentUser.OpenSubKey(Run);
            // Returns the raw, unexpanded string, so it compares equal to command; a missing value
            // gives null.
            return key?.GetValue("RendarenTest", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        }
    }

    [Fact]
    public void HistoryDialogOffersUndoUntilTheRepairIsRestored()
    {
        ClearSigning();
        try
        {
            var result = Store.Execute("SMB signing (server)", "History", [RequireSigning()], CancellationToken.None);
            Scratch.Ui(() => AssertDialog(result.Id, undoable: true));
            Store.Undo(result.Id);
            Scratch.Ui(() => AssertDialog(result.Id, undoable: false));
        }
        finally { ClearSigning(); }

        // Selects the transaction by its index in Store.Read(), which assumes the list box shows
        // transactions in the journal's order. Undo is enabled only until the transaction is
        // restored, and Purge stays disabled in both states.
        static void AssertDialog(Guid id, bool undoable)
        {
            using var dialog = new RepairHistoryDialog(Color.White, Color.Black);
            var all = ViewTests.Controls(dialog).ToArray();
            var list = all.OfType<ListBox>().Single();
            list.SelectedIndex = Store.Read().ToList().FindIndex(t => t.Id == id);
            var details = all.OfType<TextBox>().Single().Text;
            Assert.Contains(id.ToString(), details);
            Assert.Contains(undoable ? "Undo: available" : "Undo: restored", details);
            Assert.Equal(undoable, all.OfType<Button>().Single(b => b.Text == "Undo").Enabled);
            Assert.False(all.OfType<Button>().Single(b => b.Text == "Purge").Enabled);
        }
    }
}
