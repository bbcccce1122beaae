/*
 * Registers the Outlook calendar plugin's services with the dependency injection container through
 * the host's service configurator hook.
 */
using Finkit.ManicTime.Shared;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			// Singletons, so the loader and the fetcher are each one shared instance.
			services.AddSingleton<OutlookCalendarDayViewLoader>();
			services.AddSingleton<OutlookCalendarActivityFetcher>();
			// Transient, so each resolve yields a fresh wizard view model.
			services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
		}

	}
}
