/*
 * Registers the calendar plugin's services with the dependency injection container so the host can
 * resolve them and their constructor dependencies.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Singletons share one instance for the container's lifetime, so
            // Office365Authentication's saved token bytes and the Office365Credentials it updates
            // persist between calls.
            services.AddSingleton<DataAccessApi>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365Credentials>();
            // Transient, so each resolution creates a new view model and no state carries over
            // between uses.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        }
    }
}
