// Stand-in for the host application's cache (not the real host): a least-recently-used map whose entries
// are gone once older than the maximum age, or once more than the maximum number of items are held.
namespace Finkit.ManicTime.Shared.Cache;

public class LruCache<TKey, TValue>
{
    private readonly int? _maxItems;
    private readonly TimeSpan? _maxAge;
    private readonly LinkedList<(TKey Key, TValue Value, DateTime Added)> _order = new();
    private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Added)>> _entries;

    /// <param name="caseInsensitive">String keys that differ only in case are the same key.</param>
    public LruCache(int? maxItems, TimeSpan? maxAge, bool caseInsensitive = true)
    {
        _maxItems = maxItems;
        _maxAge = maxAge;
        _entries = new(caseInsensitive && typeof(TKey) == typeof(string) ? (IEqualityComparer<TKey>)StringComparer.OrdinalIgnoreCase : null);
    }

    public TValue this[TKey key]
    {
        set
        {
            lock (_entries)
            {
                Remove(key);
                _entries[key] = _order.AddFirst((key, value, DateTime.UtcNow));
                while (_entries.Count > _maxItems)
                {
                    Remove(_order.Last!.Value.Key);
                }
            }
        }
    }

    public TValue GetValueOrDefault(TKey key)
    {
        lock (_entries)
        {
            if (!_entries.TryGetValue(key, out var node))
                return default;
            if (DateTime.UtcNow - node.Value.Added > _maxAge)
            {
                Remove(key);
                return default;
            }
            _order.Remove(node);
            _order.AddFirst(node);
            return node.Value.Value;
        }
    }

    private void Remove(TKey key)
    {
        if (_entries.Remove(key, out var node))
            _order.Remove(node);
    }
}
