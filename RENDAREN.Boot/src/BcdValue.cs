using System.Text.Json.Serialization;

namespace RENDAREN.Boot;

/// <summary>A value an element has, typed by the element's declared type.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(BcdString), "string")]
[JsonDerivedType(typeof(BcdBoolean), "boolean")]
[JsonDerivedType(typeof(BcdInteger), "integer")]
[JsonDerivedType(typeof(BcdObjectRef), "object")]
[JsonDerivedType(typeof(BcdObjectList), "objectList")]
[JsonDerivedType(typeof(BcdIntegerList), "integerList")]
[JsonDerivedType(typeof(BcdDevice), "device")]
[JsonDerivedType(typeof(BcdUnknown), "unknown")]
public abstract record BcdValue
{
    /// <summary>Equal as the store means it: an object reference by where it points, not by the id's letter or brace.</summary>
    public static bool Same(BcdValue? a, BcdValue? b) => (a, b) switch
    {
        (null, null) => true,
        (null, _) or (_, null) => false,
        (BcdObjectRef x, BcdObjectRef y) => BcdIds.Equal(x.Id, y.Id),
        (BcdObjectList x, BcdObjectList y) => x.Ids.Count == y.Ids.Count && x.Ids.Zip(y.Ids).All(p => BcdIds.Equal(p.First, p.Second)),
        (BcdIntegerList x, BcdIntegerList y) => x.Values.SequenceEqual(y.Values),
        _ => a.Equals(b),
    };
}

public sealed record BcdString(string Value) : BcdValue;
public sealed record BcdBoolean(bool Value) : BcdValue;
public sealed record BcdInteger(ulong Value) : BcdValue;
public sealed record BcdObjectRef(string Id) : BcdValue;
public sealed record BcdObjectList(IReadOnlyList<string> Ids) : BcdValue;
public sealed record BcdIntegerList(IReadOnlyList<ulong> Values) : BcdValue;
public sealed record BcdUnknown(uint ActualType) : BcdValue;
