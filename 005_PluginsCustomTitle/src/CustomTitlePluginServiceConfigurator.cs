/*
 * Builds one jump-list retriever and one title retriever that wraps it, and registers both as
 * singletons. The title retriever is registered under its own type and under IDocumentRetreiver,
 * so both resolve to the same object.
 */
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : ManicTime.IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            JumpListRecentFileRetriever jumpListRecentFileRetriever = new();
            services.AddSingleton(jumpListRecentFileRetriever);

            // Passing the same jump-list instance here lets the plugin's enable switch reach the
            // retriever that this title retriever uses.
            CustomTitleRetreiver customTitleRetreiver = new(this.pluginContext.AssemblyDir, this.pluginContext.ContentDir, jumpListRecentFileRetriever);
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
            services.AddSingleton(customTitleRetreiver);
        }
    }
}
