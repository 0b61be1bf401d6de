// Stand-in for the host's global settings: named values that can be changed at run time, read
// through snapshots, and whose subscribers hear of every change.
using System.Collections.Concurrent;
using System.Globalization;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);

        string DataDir();

        /// <summary>The "day-start-shift" setting (hh:mm), zero when it isn't set.</summary>
        TimeSpan GetDayStartShift();
    }

    public class GlobalAppSettings
    {
        private readonly ConcurrentDictionary<string, string> values = new();
        private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = new();
        private readonly string dataDir;

        public GlobalAppSettings(string dataDir)
        {
            this.dataDir = dataDir;
        }

        /// <summary>The settings as they are now; the arguments are the host's and change nothing here.</summary>
        public IGlobalAppSettingsSnapshot GetSnapshot(object? owner = null, bool includeDefaults = true)
        {
            return new Snapshot(new Dictionary<string, string>(values), dataDir);
        }

        public Duration DayStartShift => new(GetSnapshot().GetDayStartShift());

        public void Set(string key, string value)
        {
            values[key] = value;
            Action<IGlobalAppSettingsSnapshot>[] current;
            lock (subscribers)
                current = subscribers.ToArray();
            var snapshot = GetSnapshot();
            foreach (var subscriber in current)
                subscriber(snapshot);
        }

        /// <summary>Subscribes until the returned object is disposed.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            lock (subscribers)
                subscribers.Add(onChanged);
            return new Subscription(() =>
            {
                lock (subscribers)
                    subscribers.Remove(onChanged);
            });
        }

        private sealed class Subscription(Action unsubscribe) : IDisposable
        {
            public void Dispose() => unsubscribe();
        }

        private sealed class Snapshot(Dictionary<string, string> values, string dataDir) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key)
            {
                if (!values.TryGetValue(key, out var text))
                    return default;
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }

            public string DataDir() => dataDir;

            public TimeSpan GetDayStartShift() =>
                values.TryGetValue("day-start-shift", out var text) ? TimeSpan.Parse(text, CultureInfo.InvariantCulture) : TimeSpan.Zero;
        }
    }
}
