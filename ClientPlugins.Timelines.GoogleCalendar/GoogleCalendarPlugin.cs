/*
 * Registers the calendar timeline type and the matching source type with the host's registries,
 * and does all of it in the constructor. One TimelineType is built and shared by the timeline
 * factory. The wizard view model factory, the day view loader and the activity fetcher are
 * registered under the same type name. The source type shown in the add menu is registered last.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// The source type and the timeline type use the same string. Code that tells them apart must
    /// not rely on the value.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    /// <summary>
    /// A translation key, not display text; the lambda below looks it up each time it runs.
    /// </summary>
    const string TimelineTypeInvariantDisplayName = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        var timelineType = new TimelineType(
                pluginContext.Spec,
                TimelineTypeName,
                () => translator.GetTranslation(TimelineTypeInvariantDisplayName))
            .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Each call to this factory creates a new timeline that reuses the single timelineType
        // built above, with its display name taken from that type's default.
        timelineTypeRegistry.RegisterTimelineFactory(
            TimelineTypeName,
            () => new GoogleCalendarTimeline(
                timelineType,
                TimelineTypeName,
                TimelineTypeName,
                timeline => timeline.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

        // Passed as a delegate rather than an instance, so a view model is created on each call
        // instead of once here.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        // These two instances are the ones injected into the constructor, so every timeline of
        // this type shares them.
        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);

        // Menu text and description are also given as lambdas, so they are translated when read
        // rather than at registration.
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(
                SourceTypeName,
                () => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.MenuItemText"),
                PluginOrder.GoogleCalendarTimeline)
            .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
            .WithIcon32Path("resource://GoogleCalendarIcon32")
            .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.MenuItemDescription")));
    }
}
