using System;
using System.Collections.Generic;
using System.Linq;

namespace RENDAREN.WindowsUpdate;

public static partial class UpdateAgent
{
    static async System.Threading.Tasks.Task<dynamic> RunSearchAsync(dynamic searcherObject, string criteria, System.Threading.CancellationToken cancellationToken)
    {
        dynamic searcher = searcherObject;
        var job = new WuaJob(null);
        var async = searcher.BeginSearch(criteria, job, null);
        using (cancellationToken.Register(() => Abort(async)))
        {
            await job.Completed;
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            dynamic results = searcher.EndSearch(async);
            return results;
        }
        finally
        {
            async.CleanUp();
        }
    }

    static async System.Threading.Tasks.Task<Dictionary<string, dynamic>> FindAsync(dynamic sessionObject, IReadOnlyList<string> ids, System.Threading.CancellationToken cancellationToken = default)
    {
        dynamic session = sessionObject;
        var found = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
        if (ids.Count == 0)
        {
            return found;
        }

        foreach (var online in new[] { false, true })
        {
            var missing = ids.Where(id => !found.ContainsKey(id)).ToList();
            if (missing.Count == 0)
            {
                break;
            }

            dynamic searcher = session.CreateUpdateSearcher();
            searcher.Online = online;
            dynamic results = await RunSearchAsync(searcher, string.Join(" or ", missing.Select(id => "UpdateID='" + id + "'")), cancellationToken);
            for (var i = 0; i < (int)results.Updates.Count; i++)
            {
                dynamic update = results.Updates[i];
                found[(string)update.Identity.UpdateID] = update;
            }
        }

        return found;
    }
}
