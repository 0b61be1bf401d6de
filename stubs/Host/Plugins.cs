// Stand-in for the host's plug-in SDK: how a part registers its services and marks the classes
// that the host creates at start-up.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Run by the host at start-up, before any [Plugin] class is created.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>The host creates every class that carries it, resolving its constructor's parameters.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Which part the host loaded (its spec), from where, and the folder the part may keep its content in.</summary>
    public class PluginContext
    {
        public PluginContext(string spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public string Spec { get; }

        public string AssemblyDir { get; }

        public string ContentDir { get; }
    }
}
