// Stand-in for the host's API: timelines, their entities, registries and the loader/fetcher contracts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>What the host tells a plug-in about itself: its name and its content folder.</summary>
    public class PluginContext
    {
        public PluginContext(string spec, string contentDir)
        {
            Spec = spec;
            ContentDir = contentDir;
        }

        public string Spec { get; }
        public string ContentDir { get; }
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Or,
        And
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public string SourceId { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    using Finkit.ManicTime.Plugins.Groups;

    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
        public Group Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType(string pluginSpec, string typeName, Func<string> getDisplayName)
        {
            PluginSpec = pluginSpec;
            TypeName = typeName;
            this.getDisplayName = getDisplayName;
        }

        public string PluginSpec { get; }
        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    /// <summary>A timeline keeps its settings in the Properties bag.</summary>
    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
        public string DisplayName { get => displayName ?? getDefaultDisplayName(this); set => displayName = value; }
        public TimeSpan UpdateInterval { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public object Timestamp { get; set; }

        public T GetPropertyValueOrDefault<T>(string key) =>
            Properties.TryGetValue(key, out var value) && value is T typed ? typed : default;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string typeName, Func<Timeline> factory);
        void RegisterTimelineEntityFactory(string typeName, Func<Activity> factory);
    }

    public class SourceType
    {
        public SourceType(string typeName, Func<string> getMenuText, int order)
        {
            TypeName = typeName;
            GetMenuText = getMenuText;
            Order = order;
        }

        public string TypeName { get; }
        public Func<string> GetMenuText { get; }
        public int Order { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string path)
        {
            Icon32Path = path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory<T>(string typeName, Func<T> factory);
        void RegisterDayViewLoader(string typeName, Client.Views.DayView.IDayViewLoader loader);
        void RegisterActivityFetcher(string typeName, Client.Plugins.IActivityFetcher fetcher);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class, new();
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(IEnumerable<Activity> activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public IEnumerable<Activity> Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}
