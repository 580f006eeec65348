namespace RENDAREN.Boot;

/// <summary>
/// Represents setting an element of a boot configuration entry.
/// </summary>
/// <param name="Id">BCD id of the target entry.</param>
/// <param name="Type">BCD element type.</param>
/// <param name="Value">The value that should be applied.</param>
/// <param name="Old">Previous value of the modified element.</param>
public sealed record SetElementChange(
    string Id,
    uint Type,
    BcdValue Value,
    BcdValue Old
) : BcdChange(Id);

/// <summary>
/// Represents removing an element from a boot configuration entry.
/// </summary>
/// <param name="Id">BCD id of the target entry.</param>
/// <param name="Type">BCD element type.</param>
/// <param name="Old">Value of the element before removal.</param>
public sealed record RemoveElementChange(
    string Id,
    uint Type,
    BcdValue Old
) : BcdChange(Id);
