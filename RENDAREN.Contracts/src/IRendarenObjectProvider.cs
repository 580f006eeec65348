/*
 * Serves one object type, named by TypeId, through search and inspection.
 */
using System.Collections.Generic;

namespace RENDAREN.Contracts;

public interface IRendarenObjectProvider
{
    string TypeId { get; }
    string TypeName { get; }
    /// <summary>
    /// maxResults defaults to 50 when a caller leaves it out.
    /// </summary>
    IReadOnlyList<RendarenObjectReference> Search(string query, int maxResults = 50);
    RendarenObjectSnapshot Inspect(RendarenObjectReference reference);
}
