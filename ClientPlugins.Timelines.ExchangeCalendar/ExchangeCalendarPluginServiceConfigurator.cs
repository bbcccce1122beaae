/*
 * Registers the plugin's services with the dependency container. Office 365 authentication, the
 * calendar service, credentials, the day view loader, data access and the activity fetcher are
 * singletons shared by all users, while the add-timeline view model is transient, so each
 * resolution creates a new one.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using JetBrains.Annotations;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [UsedImplicitly]
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365CalendarService>();

            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<DataAccessApi>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        }
    }
}
