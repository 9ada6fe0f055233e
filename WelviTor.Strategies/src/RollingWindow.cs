/*
 * Fixed-size circular buffer: Add writes at _next and overwrites the oldest item once full, while
 * Count stops at Capacity.
 */
namespace WelviTor.Strategies;

/// <summary>Fixed-capacity FIFO history for user-owned threshold state.</summary>
public sealed class RollingWindow<T>
{
    private readonly T[] _items;
    private int _next;
    public RollingWindow(int capacity)
    {
        if (capacity is < 1 or > 1_000_000) throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be between 1 and 1,000,000.");
        _items = new T[capacity];
    }
    public int Count { get; private set; }
    public int Capacity => _items.Length;
    public void Add(T item)
    {
        _items[_next] = item;
        _next = (_next + 1) % Capacity;
        if (Count < Capacity) Count++;
    }
    /// <summary>Oldest-to-newest copy of the retained items.</summary>
    public IReadOnlyList<T> Snapshot()
    {
        var result = new T[Count];
        // Example: capacity 3 after adding a, b, c, d holds [d, b, c] with _next 1, so the
        // snapshot starts at 1 and gives b, c, d.
        var oldest = Count == Capacity ? _next : 0;
        for (var i = 0; i < result.Length; i++) result[i] = _items[(oldest + i) % Capacity];
        return Array.AsReadOnly(result);
    }
}
