/*
 * Turns an installed package's local facts into name/value rows for display, leaving out any fact
 * whose value is empty.
 */
namespace RENDAREN.WinGet;

/// <summary>The local facts of an installed package as display rows.</summary>
internal static class InstalledFactsPresentation
{
    internal static string Size(long? bytes)
    {
        if (bytes is not long value) return "";
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double size = value;
        int unit = 0;
        // Divides by 1024 until the value is below 1024 or TB is reached. For example, 1536 gives
        // 1.5 KB and 1048576 gives 1 MB, while 512 stays as 512 B.
        for (; size >= 1024 && unit < units.Length - 1; unit++) size /= 1024;
        return unit == 0 ? $"{value} B" : $"{size:0.#} {units[unit]}";
    }

    internal static (string Name, string Value)[] Facts(PackageInfo package)
    {
        // A package with no local facts gives no rows.
        if (package.LocalFacts is not { } facts) return [];
        return new[]
        {
            (Strings.Local_Size, Size(facts.EstimatedBytes)),
            (Strings.Local_Date, facts.ReportedDate?.ToString() ?? ""),
            (Strings.Local_Location, facts.Location),
            (Strings.Local_Scope, facts.Scope),
            (Strings.Local_Registration, facts.Registration),
        }.Where(f => f.Item2.Length > 0).ToArray();
    }
}
