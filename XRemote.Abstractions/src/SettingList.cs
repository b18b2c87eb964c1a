using System.Collections;

namespace XRemote.Abstractions;

/// <summary>A mutable list used by shared connection settings and redirection choices.</summary>
/// <remarks>
/// Equality is order-sensitive, which makes round-trip profile tests deterministic across disks, drives, printers,
/// smart cards, additional monitors, and virtual channels.
/// </remarks>
public sealed class SettingList<T> : ICollection<T>, IReadOnlyList<T>, IEquatable<SettingList<T>>
{
    private readonly List<T> items = new();
    public int Count => items.Count;
    public bool IsReadOnly => false;
    public T this[int index] => items[index];
    public void Add(T item) => items.Add(item);
    public void Clear() => items.Clear();
    public bool Contains(T item) => items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
    public bool Remove(T item) => items.Remove(item);
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    /// <summary>
    /// Order matters: [a, b] does not equal [b, a]. Items are compared with T's default equality.
    /// </summary>
    public bool Equals(SettingList<T>? other) => other is not null && items.SequenceEqual(other.items);
    public override bool Equals(object? obj) => obj is SettingList<T> other && Equals(other);
    /// <summary>
    /// The hash is combined in list order to stay consistent with Equals. It changes when the list
    /// is mutated, so mutate the list only while it is not a key in a hashed collection.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in items) hash.Add(item);
        return hash.ToHashCode();
    }
}
