namespace RENDAREN.App;

// Helper-side half of the issue assistant's supporting-file flow. The picked file is copied into the feedback folder
// under an app-chosen local name before its SHA-256 is measured or packaging begins, so the reviewed checksum and the
// staged artifact are the same bytes and the picked path leaves no trace in the draft or the package metadata.
internal static class SupportAttachment {
	// Copies the user's explicit selection into feedbackDirectory under a fresh app-chosen name, then loads the copy as the
	// draft's single supporting file and returns the copy's path. The read handle is closed before loading. Any failure
	// deletes the copy if it was created before rethrowing, so the draft keeps no supporting file.
	internal static string StageSelected(string selectedPath, string feedbackDirectory)
	{
		Directory.CreateDirectory(feedbackDirectory);

		string destination = Path.Combine(feedbackDirectory, "rendaren-support-" + Guid.NewGuid().ToString("N") + ".zip");

		try {
			using (FileStream source = new(selectedPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				if (source.Length > 10L * 1024 * 1024) {
					throw new InvalidDataException(Strings.Support_TooLarge);
				}

				using (FileStream target = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
					source.CopyTo(target);
				}
			}

			SupportPackage.Load(destination);
			return destination;
		} catch {
			if (File.Exists(destination)) {
				File.Delete(destination);
			}

			throw;
		}
	}
}

// One media source the snapshot exposes to the support draft; Reason explains a source that has no data.
internal sealed record SupportSource(string Id, string Schema, string Version, DateTimeOffset? CapturedAt, string State, string? Reason = null);

// One evidence field mapped from the app-views export: the exact wire pair the manifest packages (Key) with the value the
// package would infer (Value), the field's review kind, and whether the field enters the package without naming
// (DefaultIncluded).
internal sealed record SupportField(string Key, string Value, SupportFieldKind Kind, bool DefaultIncluded = false);

// Request captured on the workspace thread and handed to the assistant when it opens. Finding and Snapshot are absent in
// the guided flow; the assistant fetches one fresh snapshot on demand and Target remains the exact current object.
internal sealed record SupportRequest(
	RENDAREN.Contracts.RendarenObjectReference Target,
	RENDAREN.Contracts.DiagnosticFinding? Finding = null,
	RENDAREN.Contracts.RendarenObjectSnapshot? Snapshot = null,
	bool Imported = false);
