// Stand-in for the host's API: the registries keep what each plug-in registers under its type name.
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class PluginRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<Activity>> EntityFactories { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, Delegate> WizardFactories { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;
        public void RegisterTimelineFactory(string typeName, Func<Timeline> factory) => TimelineFactories[typeName] = factory;
        public void RegisterTimelineEntityFactory(string typeName, Func<Activity> factory) => EntityFactories[typeName] = factory;
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.TypeName] = sourceType;
        public void RegisterAddTimelineViewModelFactory<T>(string typeName, Func<T> factory) => WizardFactories[typeName] = factory;
        public void RegisterDayViewLoader(string typeName, IDayViewLoader loader) => DayViewLoaders[typeName] = loader;
        public void RegisterActivityFetcher(string typeName, IActivityFetcher fetcher) => ActivityFetchers[typeName] = fetcher;

        public Timeline Create(string typeName, string genericTypeName) =>
            TimelineFactories.TryGetValue(typeName, out var factory)
                ? factory()
                : throw new KeyNotFoundException($"No timeline factory is registered for '{typeName}'.");

        /// <summary>Activities come from the factory registered for the timeline's type; other entities are made plainly.</summary>
        public T Create<T>(Timeline timeline) where T : class, new() =>
            (typeof(T).IsAssignableFrom(typeof(Activity)) && EntityFactories.TryGetValue(timeline.TypeName, out var factory)
                ? factory() as T
                : null) ?? new T();
    }
}
