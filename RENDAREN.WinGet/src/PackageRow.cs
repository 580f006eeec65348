/*
 * Wraps a PackageInfo as a bindable list row whose columns mostly read through to Info. Replacing
 * Info raises a change notice for every column derived from it. Icon, Action, Selected and Status
 * notify through Set only when the value really changes, and Pending raises nothing.
 */
using System.ComponentModel;

namespace RENDAREN.WinGet;

public sealed class PackageRow(PackageInfo info, string status = "")
    : INotifyPropertyChanged
{
    /// <summary>
    /// Rows start out selected.
    /// </summary>
    private bool selected = true;
    private string status = status;
    private System.Drawing.Image? icon;
    private string action = "";
    private PackageInfo info = info;

    public System.Drawing.Image? Icon
    {
        get => icon;
        set => Set(ref icon, value);
    }

    public string Publisher => Info.Publisher;
    public bool Pending { get; set; }

    public string Action
    {
        get => action;
        set => Set(ref action, value);
    }

    public PackageInfo Info
    {
        get => info;
        set
        {
            // The same value raises no notices.
            if (info == value)
                return;
            info = value;
            // This list has to name every property read from Info; a property added without its
            // name here will not refresh in bound views.
            foreach (var name in new[]
                 {
                     nameof(Name), nameof(Id), nameof(Publisher), nameof(InstalledVersion),
                     nameof(AvailableVersion), nameof(AvailableUpdate), nameof(Source),
                     nameof(EstimatedBytes), nameof(ReportedDate)
                 })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public bool Selected
    {
        get => selected;
        set => Set(ref selected, value);
    }

    public string Status
    {
        get => status;
        set => Set(ref status, value);
    }

    public string Name => Info.Name;
    public string Id => Info.Id;
    public string InstalledVersion => Info.InstalledVersion;
    public string AvailableVersion => Info.AvailableVersion;

    /// <summary>
    /// Blank when there is no update, so that column stays empty.
    /// </summary>
    public string AvailableUpdate =>
        Info.UpdateAvailable ? Info.AvailableVersion : "";

    /// <summary>
    /// Size and date come only from installed packages and are null otherwise.
    /// </summary>
    public long? EstimatedBytes =>
        Info.Installed ? Info.LocalFacts?.EstimatedBytes : null;

    public DateOnly? ReportedDate =>
        Info.Installed ? Info.LocalFacts?.ReportedDate : null;

    public string Source =>
        Info.Source.Length > 0 ? Info.Source : Strings.Source_Local;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        // With the default comparer, an equal value raises no event. CallerMemberName supplies the
        // property name, so the Status setter raises "Status".
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
