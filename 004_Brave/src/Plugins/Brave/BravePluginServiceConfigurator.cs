/*
 * Adds Brave92Automation to the services as a singleton IAutomationDocumentRetreiver, alongside
 * any other registrations of that interface.
 */
using ManicTime;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Brave;

public class BravePluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IAutomationDocumentRetreiver, Brave92Automation>();
    }
}
