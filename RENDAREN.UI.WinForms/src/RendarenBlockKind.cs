namespace RENDAREN.UI.WinForms;

/// <summary>
/// A block's identity: its rendered header <paramref name="Label"/> and its category <paramref name="Tone"/>,
/// plus optional extras. <paramref name="Category"/> enables cycling between block kinds that share a tone: an
/// integer category keeps each kind's cycling scoped to its own tracked group, while a negative category opts
/// out of cycling entirely. <paramref name="Prominent"/> marks a primary kind that hides cheap pills. Two kinds
/// written the same way are equal, so a block composed from them merges into one structural region.
/// </summary>
public sealed record RendarenBlockKind(string Label, RendarenBlockTone Tone, int Category = 0, bool Prominent = false);
