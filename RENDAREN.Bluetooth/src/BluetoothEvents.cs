/*
 * Reads up to a given number of Plug and Play configuration events for one device instance, newest
 * first, and turns each into a BluetoothEvent with a one-line description. For filters the log by
 * DeviceInstanceId and hands each record to Describe. Read failures come back through the out
 * error alongside whatever events were already read, rather than being thrown.
 */
using System.Diagnostics.Eventing.Reader;

namespace RENDAREN.Bluetooth;

/// <summary>
/// Reads a device's history from the Kernel-PnP configuration log, newest first.
/// </summary>
public static class BluetoothEvents
{
    private const string Log = "Microsoft-Windows-Kernel-PnP/Configuration";

    public static IReadOnlyList<BluetoothEvent> For(
        string instanceId, int max, out string? error)
    {
        error = null;
        var result = new List<BluetoothEvent>();
        // The id is spliced into a single-quoted XPath literal, so an id containing a quote
        // returns an empty list with no error.
        if (instanceId.Contains('\''))
        {
            return result;
        }
        var query = new EventLogQuery(
            Log,
            PathType.LogName,
            "*[EventData[Data[@Name='DeviceInstanceId']='" + instanceId + "']]")
        {
            ReverseDirection = true,
        };
        try
        {
            using var reader = new EventLogReader(query);
            // A max of zero or less reads nothing.
            while (result.Count < max && reader.ReadEvent() is { } record)
            {
                using (record)
                {
                    // A record without a time gets DateTime.MinValue, and the instance id, with
                    // its leading space, is cut from the text case-insensitively.
                    result.Add(new(
                        record.TimeCreated ?? DateTime.MinValue,
                        record.Id,
                        Describe(record).Replace(" " + instanceId, "", StringComparison.OrdinalIgnoreCase)));
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            error = Strings.Events_AccessDenied;
        }
        catch (EventLogNotFoundException)
        {
            error = Strings.Events_NoLog;
        }
        catch (EventLogException exception)
        {
            error = exception.Message;
        }
        return result;
    }

    private static string Describe(EventRecord record)
    {
        string text;
        try
        {
            // Only the first line of the formatted message is kept.
            text = record.FormatDescription()?.Split('\n')[0].Trim() ?? "";
        }
        catch (EventLogException)
        {
            text = "";
        }
        // An empty or unformattable message falls back to localized text chosen by event id.
        if (text.Length == 0)
        {
            text = record.Id switch
            {
                400 => Strings.Event_Configured,
                410 => Strings.Event_Started,
                420 => Strings.Event_Deleted,
                430 => Strings.Event_InstallRequired,
                _ => string.Format(Strings.Event_Other, record.Id),
            };
        }
        // For event 400 with more than six properties, the first property value ending in .inf is
        // appended in parentheses.
        if (record.Id == 400 && record.Properties.Count > 6
            && record.Properties.Select(p => p.Value?.ToString() ?? "").ToList() is { } values
            && values.FirstOrDefault(v => v.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) is { } inf)
        {
            text += " (" + inf + ")";
        }
        return text;
    }
}
