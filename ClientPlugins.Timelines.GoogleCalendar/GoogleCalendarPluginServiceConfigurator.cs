/*
 * Registers the plugin's services with dependency injection. The calendar service is built once
 * from the plugin's content directory and shared. The importer, fetcher and day view loader are
 * singletons the container constructs, while the add-timeline view model is transient, so each
 * resolve yields a new one.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        _pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton(new GoogleCalendarService(_pluginContext.ContentDir));
        
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
