// Stand-in for the host's registries of timeline types and source types, which keep what the parts
// register, and for the timeline and entity factories that create from what is registered.
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType
    {
        public enum SourceTypeGroups
        {
            ManicTimeCalendars,
        }

        public SourceType(string name, Func<string> getDisplayName, SourceTypeGroups group)
        {
            Name = name;
        }

        public string Name { get; }

        public SourceType WithHelpTopic(string helpTopic) => this;

        public SourceType WithIcon32Path(string icon32Path) => this;

        public SourceType WithGetDescription(Func<string> getDescription) => this;
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);

        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);

        void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> createViewModel);
    }
}

namespace Finkit.ManicTime.Client
{
    /// <summary>Keeps what the parts register, and creates timelines and their entities from it.</summary>
    public class PluginRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly Dictionary<string, Func<Timeline>> timelineFactories = new();
        private readonly List<(string TimelineTypeName, Type EntityType, Func<object> Create)> entityFactories = new();
        private int lastGroupId;

        public Dictionary<string, SourceType> SourceTypes { get; } = new();

        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType)
        {
        }

        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline) => timelineFactories.Add(timelineTypeName, createTimeline);

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) =>
            entityFactories.Add((timelineTypeName, typeof(T), () => createEntity()));

        public void RegisterSourceType(SourceType sourceType) => SourceTypes.Add(sourceType.Name, sourceType);

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders.Add(sourceTypeName, loader);

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers.Add(sourceTypeName, fetcher);

        public void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> createViewModel) =>
            AddTimelineViewModelFactories.Add(sourceTypeName, () => createViewModel());

        public Timeline Create(string timelineTypeName, string displayName)
        {
            var timeline = timelineFactories[timelineTypeName]();
            timeline.DisplayName = displayName;
            return timeline;
        }

        /// <summary>The entity from the factory registered for the timeline's type, else a plain one; a group gets a new id.</summary>
        public T Create<T>(Timeline timeline) where T : new()
        {
            var factory = entityFactories.FirstOrDefault(f => f.TimelineTypeName == timeline.TimelineType.TypeName && typeof(T).IsAssignableFrom(f.EntityType));
            var entity = factory.Create != null ? (T)factory.Create() : new T();
            if (entity is Group group)
                group.GroupId = Interlocked.Increment(ref lastGroupId);
            return entity;
        }
    }
}
