using System.Diagnostics.Eventing.Reader;

namespace RENDAREN.Usb;

public sealed record UsbEvent (DateTime Time, int Id, string Text);

public static class UsbEvents
{
    // the events are in this channel, but it's a log not a provider, so the query uses PathType.LogName
    private const string Log = "Microsoft-Windows-Kernel-PnP/Configuration";

    // newest first, at most max events for the one device
    //
    // the query is filtered on the device instance id in xml, and the
    // matching events are read one at a time.
    public static IReadOnlyList<UsbEvent> For (string instanceId, int max, out string? error)
    {
        error = null;
        var result = new List<UsbEvent>();

        if (instanceId.Contains ('\''))
            return result;

        var query = new EventLogQuery (Log, PathType.LogName,
            "*[EventData[Data[@Name='DeviceInstanceId']='" + instanceId + "']]")
        {
            ReverseDirection = true
        };

        try
        {
            using var reader = new EventLogReader (query);

            while (result.Count < max && reader.ReadEvent() is { } record)
            {
                using (record)
                {
                    result.Add (new UsbEvent
                    (
                        record.TimeCreated ?? DateTime.MinValue,
                        record.Id,
                        Describe (record).Replace (" " + instanceId, "", StringComparison.OrdinalIgnoreCase)
                    ));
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
        catch (EventLogException ex)
        {
            error = ex.Message;
        }

        return result;
    }

    // the first line of the message is what windows calls it. when there
    // is no message, fall back to a text for the event id
    private static string Describe (EventRecord record)
    {
        string first;

        try { first = record.FormatDescription ()?.Split ('\n') [0].Trim () ?? ""; }
        catch (EventLogException) { first = ""; }

        if (first.Length == 0)
        {
            first = record.Id switch
            {
                400 => Strings.Event_Configured,
                410 => Strings.Event_Started,
                420 => Strings.Event_Deleted,
                430 => Strings.Event_InstallRequired,
                _ => string.Format (Strings.Event_Other, record.Id)
            };
        }

        // event 400 carries the driver inf among its properties
        if (record.Id == 400 && record.Properties.Count > 6)
        {
            var driver = record.Properties.Select (p => p.Value?.ToString() ?? "")
                .ToList ().FirstOrDefault (v => v.EndsWith (".inf", StringComparison.OrdinalIgnoreCase));

            if (driver is not null)
                first += " (" + driver + ")";
        }

        return first;
    }
}
