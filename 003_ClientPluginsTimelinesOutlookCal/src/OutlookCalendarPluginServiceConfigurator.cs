using Finkit.ManicTime.Plugins.Client.Services;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.ManicTimeInstance;
using Microsoft.Extensions.DependencyInjection;
using ModernWpf;
using System.Windows;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			// Singletons: one loader and one fetcher are shared by every timeline of this type.
			services.AddSingleton<OutlookCalendarDayViewLoader>();
			services.AddSingleton<OutlookCalendarActivityFetcher>();
		}

	}
}
