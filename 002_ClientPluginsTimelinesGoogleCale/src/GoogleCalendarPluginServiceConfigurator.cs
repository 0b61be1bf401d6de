using System.IO;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Registers the calendar plugin's services so the host container can resolve them by type.
    /// </summary>
    public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // The users' tokens are kept in the plugin's content folder, one file per timeline key.
            services.AddSingleton(new GoogleCalendarService(Path.Combine(this.pluginContext.ContentDir, "Tokens")));
            services.AddSingleton<GoogleCalendarImporter>();
            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarActivityFetcher>();
            services.AddTransient<AddGoogleCalendarTimelineViewModel>();
        }
    }
}
