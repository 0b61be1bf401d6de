using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Tests;

/// <summary>Joins a part as the host does: its configurator fills the service collection.</summary>
internal static class Parts
{
    public static ServiceProvider Configure(IServiceConfigurator configurator, Action<IServiceCollection>? hostServices = null)
    {
        var services = new ServiceCollection();
        hostServices?.Invoke(services);
        configurator.ConfigureServices(services);
        return services.BuildServiceProvider();
    }
}
