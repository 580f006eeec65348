namespace System.Collections.Generic;

/// <summary>.NET 5's read-only set (net48 has none); <see cref="ReadOnlyHashSet{T}"/> is the one the collector hands out.</summary>
public interface IReadOnlySet<T> : IReadOnlyCollection<T>
{
    bool Contains(T item);
}

public sealed class ReadOnlyHashSet<T>(IEnumerable<T> items, IEqualityComparer<T>? comparer = null) : HashSet<T>(items, comparer), IReadOnlySet<T>;
