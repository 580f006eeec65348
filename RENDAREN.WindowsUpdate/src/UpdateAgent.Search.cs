/*
 * Looks up updates by ID: FindAsync joins UpdateID clauses with "or", searches with Online false,
 * then with Online true for any IDs still unfound, and RunSearchAsync turns the Begin/End search
 * pair into an awaitable call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENDAREN.WindowsUpdate;

public static partial class UpdateAgent
{
    static async System.Threading.Tasks.Task<dynamic> RunSearchAsync(dynamic searcher, string criteria, System.Threading.CancellationToken cancellationToken)
    {
        var job = new WuaJob(null);
        var async = searcher.BeginSearch(criteria, job, null);
        // Cancellation calls Abort on the pending search, and the registration is disposed once
        // the job completes.
        using (cancellationToken.Register(() => Abort(async)))
        {
            await job.Completed;
        }

        try
        {
            // A cancelled search throws here instead of reaching EndSearch, and CleanUp runs
            // either way.
            cancellationToken.ThrowIfCancellationRequested();
            return searcher.EndSearch(async);
        }
        finally
        {
            async.CleanUp();
        }
    }

    static async System.Threading.Tasks.Task<Dictionary<string, dynamic>> FindAsync(dynamic session, IReadOnlyList<string> ids, System.Threading.CancellationToken cancellationToken = default)
    {
        var found = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
        if (ids.Count == 0)
        {
            return found;
        }

        foreach (var online in new[] { false, true })
        {
            // With IDs A and B, if the offline pass finds A, the online pass queries only B.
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
