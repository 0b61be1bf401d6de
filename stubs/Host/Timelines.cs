// Stand-in for the host's timeline model: timelines with their stored properties, the entities
// on them (activities, groups, folders) and the contracts of the parts that load them.
using System.Collections.Concurrent;
using System.Text.Json;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins
{
    /// <summary>
    /// Models timelines for the code that loads them. A Timeline keeps its settings in a
    /// concurrent, string-keyed Properties dictionary, and GetPropertyValueOrDefault reads one back
    /// as T: a missing or null entry gives default, and a JsonElement is deserialized, so values
    /// read from a file and values set in code come out alike. DisplayName falls back to the
    /// delegate given at construction until a name is set. The interfaces describe how timeline
    /// types, factories, entity factories, activity fetchers and day view loaders are registered
    /// and called.
    /// </summary>
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>The host's translator, over the host's translations.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => Finkit.ManicTime.Common.Localization.Translation.Current[key];
    }

    /// <summary>Creates the entities of a timeline, as its timeline type registered them.</summary>
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : new();
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getDefaultDisplayName;

        public TimelineType(string pluginSpec, string typeName, Func<string> getDefaultDisplayName)
        {
            TypeName = typeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public string TypeName { get; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances) => this;

        public string GetDefaultDisplayName() => getDefaultDisplayName();
    }

    /// <summary>A timeline; its settings live in <see cref="Properties"/> as the host stores them.</summary>
    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TimelineKey = typeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }

        public string TimelineKey { get; set; }

        public string SourceTypeName { get; set; }

        public string SourceAddress { get; set; }

        public TimeSpan UpdateInterval { get; set; }

        public object Timestamp { get; set; }

        /// <summary>The name given, or the timeline type's default.</summary>
        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }

        public ConcurrentDictionary<string, object> Properties { get; } = new();

        /// <summary>The stored value as T; a value stored as JSON (as read from a file) is converted.</summary>
        protected T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value is null)
                return default;
            if (value is JsonElement json)
                return json.Deserialize<T>();
            return (T)value;
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline);

        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity);
    }

    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string displayName);
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    using Finkit.ManicTime.Plugins.Groups;

    public class Activity
    {
        public string SourceId { get; set; }

        public string DisplayName { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public bool IsActive { get; set; } = true;

        public Group Group { get; set; }

        public string DetailsDescription { get; set; }

        public string TooltipDescription { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public int GroupId { get; set; }

        public string SourceId { get; set; }

        public string DisplayName { get; set; }

        public string DisplayKey { get; set; }

        /// <summary>RGB, as ColorHelper makes it.</summary>
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    using Finkit.ManicTime.Plugins.Activities;

    /// <summary>Gives a timeline's activities for a range of days (day numbers, as DateOnly.DayNumber).</summary>
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult
    {
        public DayViewLoadResult(IEnumerable<Activity> activities, Folder[] folders, object timestamp)
        {
            Activities = activities.ToArray();
            Folders = folders;
        }

        public Activity[] Activities { get; }

        public Folder[] Folders { get; }
    }
}
