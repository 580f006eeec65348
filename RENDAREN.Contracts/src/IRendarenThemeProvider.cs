/*
 * Supplies the read-only list of theme definitions a provider offers.
 */
using System.Collections.Generic;

namespace RENDAREN.Contracts;

public interface IRendarenThemeProvider
{
    IReadOnlyList<RendarenThemeDefinition> Themes { get; }
}
