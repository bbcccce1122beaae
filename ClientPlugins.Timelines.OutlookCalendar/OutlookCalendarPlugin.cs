/*
 * Registers an Outlook calendar timeline kind with the host when the plugin is constructed. The
 * constructor builds one TimelineType and registers it together with factories for the timeline
 * and its entities. Under the same type name it then hooks up the add-timeline view model factory,
 * the day-view loader and the activity fetcher. Last, it registers the source type that offers
 * this timeline in the add menu. The class keeps no state of its own.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Time;
using ManicTime;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin{
		/// <summary>
		/// Source type and timeline type share one string; code matching on either name picks up
		/// both.
		/// </summary>
		public const string SourceTypeName = "ManicTime/OutlookCalendar";
		public const string TimelineTypeName = "ManicTime/OutlookCalendar";
		/// <summary>
		/// Used as a resource key for the display name, so changing it breaks the lookup.
		/// </summary>
		private const string TimelineTypeInvariantDisplayName = "ManicTime.Plugin.OutlookCalendar.Name";

		public OutlookCalendarPlugin(
			ITranslator translator,
			ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry,
			PluginContext pluginContext,
			OutlookCalendarDayViewLoader loader,
			Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
			OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
		{
			// The display name is a delegate, so the translation is looked up each time it is read
			// rather than fixed here. Allowing multiple instances lets more than one timeline of
			// this type exist.
			var timelineType = new TimelineType(
					pluginContext.Spec,
					TimelineTypeName,
					() => translator.GetTranslation(TimelineTypeInvariantDisplayName))
				.WithAllowMultipleInstances(true);

			timelineTypeRegistry.RegisterTimeline(timelineType);
			// Each new timeline gets TimelineTypeName as both its type and generic type name, and
			// takes its default display name from the TimelineType built above.
			timelineTypeRegistry.RegisterTimelineFactory(
				TimelineTypeName,
				() => new OutlookCalendarTimeline(
					timelineType,
					TimelineTypeName,
					TimelineTypeName,
					timeline => timeline.TimelineType.GetDefaultDisplayName()));
			timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

			// The factory is stored as given; because the view model is registered as transient,
			// each call yields a fresh one.
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddOutlookCalendarSourceTimelineViewModel);
			sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
			sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);

			// The menu text and description are also delegates, resolved through the translator
			// when they are read.
			sourceTypeRegistry.RegisterSourceType(
				new SourceType(
					SourceTypeName,
					() => translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.MenuItemText"),
					PluginOrder.OutlookCalendarTimeline)
				.WithHelpTopic(WebTopics.HelpAddOutlookTimeline)
				.WithIcon32Path("resource://OutlookCalendarIcon32")
				.WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.MenuItemDescription")));
		}
	}
}
