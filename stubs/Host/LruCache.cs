// Stand-in for the host's LRU cache: at most maxItems entries (the least recently used goes
// first), each forgotten once it is older than maxAge.
namespace Finkit.ManicTime.Shared
{
    public class LruCache<TKey, TValue>
    {
        private readonly int? maxItems;
        private readonly TimeSpan? maxAge;
        private readonly Dictionary<TKey, LinkedListNode<Entry>> entries;
        private readonly LinkedList<Entry> recentFirst = new();

        public LruCache(int? maxItems, TimeSpan? maxAge, IEqualityComparer<TKey>? comparer)
        {
            this.maxItems = maxItems;
            this.maxAge = maxAge;
            entries = new Dictionary<TKey, LinkedListNode<Entry>>(comparer);
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (entries)
                {
                    if (entries.Remove(key, out var old))
                        recentFirst.Remove(old);
                    entries[key] = recentFirst.AddFirst(new Entry(key, value, DateTime.UtcNow));
                    if (maxItems is int max && entries.Count > max)
                    {
                        entries.Remove(recentFirst.Last!.Value.Key);
                        recentFirst.RemoveLast();
                    }
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key is null)
                return default;
            lock (entries)
            {
                if (!entries.TryGetValue(key, out var node))
                    return default;
                recentFirst.Remove(node);
                if (maxAge is TimeSpan age && DateTime.UtcNow - node.Value.Added > age)
                {
                    entries.Remove(key);
                    return default;
                }
                recentFirst.AddFirst(node);
                return node.Value.Value;
            }
        }

        private record Entry(TKey Key, TValue Value, DateTime Added);
    }
}
