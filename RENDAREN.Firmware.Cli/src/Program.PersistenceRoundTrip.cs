/*
 * Runs a two-phase check over a reboot, keyed on whether the state file exists in exchangeRoot.
 * The first run writes a test value, records the original in the state file and exits 100. The
 * next run compares the variable with the recorded test value, restores or deletes the original,
 * writes the result file and removes the state.
 */
using System.Text.Json;
using RENDAREN.Firmware.Cli;
using RENDAREN.Firmware.Core.Sources;

internal partial class Program
{
    // The UEFI-variable persistence round trip of test-host: write a test value (exit 100, reboot), then verify it survived and restore the original.
    internal static async Task<int> RunPersistenceRoundTripAsync(string exchangeRoot, string planPath)
    {
        var plan = JsonSerializer.Deserialize<FirmwarePersistenceTestPlan>(
            await File.ReadAllTextAsync(planPath).ConfigureAwait(false),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A missing name or an unparsable vendor GUID gives exit 20 before any variable is
        // touched.
        if (plan is null || string.IsNullOrWhiteSpace(plan.VariableName) || !Guid.TryParse(plan.VendorGuid, out var vendorGuid))
        {
            Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_InvalidFirmwarePersistenceTestPlan);
            return 20;
        }

        var statePath = Path.Combine(exchangeRoot, "firmware-test-state.json");
        var resultPath = Path.Combine(exchangeRoot, "firmware-test-result.json");
        var access = new WindowsUefiVariableAccess();
        // In the first phase this is the original value; after the reboot it is the value that
        // survived.
        var current = access.Read(plan.VariableName, vendorGuid);
        if (!File.Exists(statePath))
        {
            byte[] testValue;
            // An explicit hex value takes precedence. Invert needs an existing non-empty value and
            // complements each byte, e.g. 0x0F becomes 0xF0.
            if (!string.IsNullOrWhiteSpace(plan.TestValueHex))
            {
                try { testValue = Convert.FromHexString(plan.TestValueHex); }
                catch (FormatException)
                {
                    Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_TestvaluehexIsInvalid);
                    return 21;
                }
            }
            else if (string.Equals(plan.TestStrategy, "invert", StringComparison.OrdinalIgnoreCase) && current is { Available: true, Data.Length: > 0 })
            {
                testValue = current.Data!.Select(static x => (byte)~x).ToArray();
            }
            else
            {
                Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_TestPlanDoesNotProvideAUsableTestValueStrategy);
                return 22;
            }

            // The original attributes are reused when the variable exists; otherwise 7 is used.
            var attributes = current.Available ? current.Attributes ?? 7u : 7u;
            var write = access.Write(plan.VariableName, vendorGuid, testValue, attributes);
            var readback = access.Read(plan.VariableName, vendorGuid);
            var readbackMatches = readback.Available && readback.Data!.AsSpan().SequenceEqual(testValue);
            // The state, including the original value, is saved before the write result is
            // checked.
            await WriteJsonAsync(statePath, new FirmwarePersistenceTestState(plan.VariableName, vendorGuid, current.Available, attributes,
                current.Available ? Convert.ToHexString(current.Data!) : "", Convert.ToHexString(testValue), write.Success ? "PASS" : "FAIL",
                write.NativeError, readbackMatches ? "PASS" : "FAIL", readback.NativeError, DateTimeOffset.UtcNow)).ConfigureAwait(false);
            if (!write.Success || !readbackMatches)
            {
                Console.Error.WriteLine($"{plan.VariableName}: write={write.NativeError}; readback={readback.Describe()}");
                return 23;
            }

            Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_PhaseCompleteForRebootRequiredForPersistenceVerification, "write", plan.VariableName));
            return 100;
        }

        var state = JsonSerializer.Deserialize<FirmwarePersistenceTestState>(await File.ReadAllTextAsync(statePath).ConfigureAwait(false));
        if (state is null || state.VariableName != plan.VariableName || state.VendorGuid != vendorGuid)
        {
            Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_PendingFirmwareTestStateDoesNotMatchTheTestPlan);
            return 24;
        }

        // Both sides are produced by Convert.ToHexString, so the comparison is between uppercase
        // hex strings.
        var persisted = current.Available && Convert.ToHexString(current.Data!) == state.TestValue;
        // If the variable existed, its original value is rewritten with the recorded attributes.
        // Otherwise the variable is deleted.
        var restore = state.OriginalExists
            ? access.Write(state.VariableName, state.VendorGuid, Convert.FromHexString(state.OriginalValue), state.Attributes)
            : access.Delete(state.VariableName, state.VendorGuid, state.Attributes);
        var after = access.Read(state.VariableName, state.VendorGuid);
        var restored = state.OriginalExists ? after.Available && Convert.ToHexString(after.Data!) == state.OriginalValue : !after.Available;
        await WriteJsonAsync(resultPath, new
        {
            plan.Kind,
            state.VariableName,
            state.VendorGuid,
            state.OriginalExists,
            state.TestValue,
            persistResult = persisted ? "PASS" : "FAIL",
            restoreResult = restore.Success && restored ? "PASS" : "FAIL",
            restoreNativeError = restore.NativeError,
            state.StartedAtUtc,
            completedAt = DateTimeOffset.UtcNow,
        }).ConfigureAwait(false);
        // Deleting the state makes the next run start a new first phase.
        File.Delete(statePath);
        Console.WriteLine($"{state.VariableName}: persistence {(persisted ? "PASS" : "FAIL")}; restore {(restore.Success && restored ? "PASS" : "FAIL")}.");
        // Exit 0 requires persistence, a successful restore call and a verified restore. Any other
        // outcome gives 25.
        return persisted && restore.Success && restored ? 0 : 25;
    }
}
