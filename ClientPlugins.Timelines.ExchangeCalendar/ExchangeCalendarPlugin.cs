/*
 * Registers the Exchange calendar timeline with the host, all inside the plugin's constructor,
 * using injected registries and services. It builds the timeline type with a translated name and
 * multiple instances allowed, then registers it. It next registers factories for the timeline and
 * its entities, the add-timeline view model, the day view loader and the activity fetcher, all
 * keyed by the timeline type name. Last, it registers the source type offered when adding a
 * timeline.
 */
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        /// <summary>
        /// Translation key; the display name is looked up each time the lambda below runs, not once
        /// at construction.
        /// </summary>
        private const string TimelineTypeInvariantDisplayName = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            var timelineType = new TimelineType(
                    pluginContext.Spec,
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    () => translator.GetTranslation(TimelineTypeInvariantDisplayName))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each new timeline gets the registered type, the type name twice, and a callback that
            // gives the type's default display name.
            timelineTypeRegistry.RegisterTimelineFactory(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new ExchangeCalendarTimeline(
                    timelineType,
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimelineEntityFactory(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new SingleGroupActivity());

            // A factory is registered rather than an instance, so each add-timeline flow can get a
            // new view model.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);

            // The source type name equals the timeline type name, since both constants hold the
            // same string.
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(
                    ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                    () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.MenuItemText"),
                    PluginOrder.ExchangeCalendarTimeline)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("resource://ExchangeCalendarIcon32")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.MenuItemDescription")));
        }
    }
}
