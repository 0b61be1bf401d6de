using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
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

    /// <summary>The host's services that the timeline parts take.</summary>
    public static void AddTimelineHost(IServiceCollection services, PluginRegistry registry, GlobalAppSettings settings)
    {
        services.AddSingleton(settings);
        services.AddSingleton<ITimelineTypeRegistry>(registry);
        services.AddSingleton<ISourceTypeRegistry>(registry);
        services.AddSingleton<ITimelineFactory>(registry);
        services.AddSingleton<ITimelineEntityFactory>(registry);
        services.AddSingleton<ITranslator, Translator>();
        services.AddSingleton<IPE, PlainTextPasswords>();
        services.AddSingleton<TimelinesMessageClient>();
    }

    /// <summary>Hands a [Plugin] class a factory for its page, as the host hands Func parameters.</summary>
    public static void AddFactory<T>(IServiceCollection services) where T : notnull
    {
        services.AddTransient(sp => new Func<T>(sp.GetRequiredService<T>));
    }
}
