/*
 * Exposes the diagnostic findings an implementer holds as a read-only list.
 */
using System.Collections.Generic;

namespace RENDAREN.Contracts;

public interface IRendarenDiagnosticFindingSource
{
    IReadOnlyList<DiagnosticFinding> Findings { get; }
}
