// The example host: does the host program's part and no more. It builds the service collection
// with the host's services, runs every part's IServiceConfigurator, creates every [Plugin] class,
// then drives the parts' jobs from commands typed on standard input, one a line.
using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

var contentRoot = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "PluginHost");
var settings = new GlobalAppSettings(Path.Combine(contentRoot, "Data"));
var services = new ServiceCollection();
services.AddSingleton(settings);
services.AddLogging();

var parts = Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll")
    .Select(Assembly.LoadFrom)
    .Select(a => (Assembly: a, Context: new PluginContext(Path.GetDirectoryName(a.Location)!, Path.Combine(contentRoot, a.GetName().Name!))))
    .ToArray();

foreach (var part in parts)
    foreach (var type in part.Assembly.GetTypes().Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
    {
        var constructor = type.GetConstructors().Single();
        var configurator = (IServiceConfigurator)constructor.Invoke(constructor.GetParameters().Select(_ => (object)part.Context).ToArray());
        configurator.ConfigureServices(services);
    }

var provider = services.BuildServiceProvider();

var plugins = new List<object>();
foreach (var part in parts)
    foreach (var type in part.Assembly.GetTypes().Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
    {
        var constructor = type.GetConstructors().Single();
        plugins.Add(constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType, part.Context)).ToArray()));
    }

Console.WriteLine($"Loaded {parts.Length} parts, {plugins.Count} plugins. Commands: document <processName> <processId> <title...>, set <key> <value>.");

string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    try
    {
        switch (words[0])
        {
            case "document" when words.Length >= 3:
                Document(words[1], int.Parse(words[2]), string.Join(' ', words.Skip(3)));
                break;
            case "set" when words.Length >= 3:
                settings.Set(words[1], string.Join(' ', words.Skip(2)));
                Console.WriteLine($"{words[1]} = {string.Join(' ', words.Skip(2))}");
                break;
            default:
                Console.WriteLine("Unknown command: " + line);
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("Failed: " + ex);
    }
}

object Resolve(Type type, PluginContext context)
{
    if (type == typeof(PluginContext))
        return context;
    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
    {
        var resolve = typeof(ServiceProviderServiceExtensions).GetMethod(nameof(ServiceProviderServiceExtensions.GetRequiredService), 1, [typeof(IServiceProvider)])!
            .MakeGenericMethod(type.GetGenericArguments()[0]);
        return Delegate.CreateDelegate(type, provider, resolve);
    }
    return provider.GetRequiredService(type);
}

void Document(string processName, int processId, string title)
{
    var application = new ApplicationInfo { ProcessName = processName, ProcessId = processId, WindowTitle = title };
    foreach (var retreiver in provider.GetServices<IDocumentRetreiver>())
        PrintDocument(retreiver.GetType().Name, () => retreiver.GetDocument(application));
    // There are no windows here: a UI Automation retriever is asked about window handle 0.
    foreach (var retreiver in provider.GetServices<IAutomationDocumentRetreiver>())
        PrintDocument(retreiver.GetType().Name, () => retreiver.GetDocumentFromProcess(0));
    var process = new ActiveProcess { ProcessName = processName, ProcessId = processId };
    foreach (var statusProvider in provider.GetServices<IApplicationStatusProvider>())
        Console.WriteLine($"{statusProvider.GetType().Name}: status={statusProvider.GetApplicationStatus(process, 0)?.ToString() ?? "none"}");
}

void PrintDocument(string retreiverName, Func<DocumentInfo?> getDocument)
{
    try
    {
        var document = getDocument();
        Console.WriteLine($"{retreiverName}: " + (document == null
            ? "no document"
            : $"name={document.DocumentName} group={document.DocumentGroupName} type={document.DocumentType} title={document.Title}"));
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{retreiverName}: {ex.GetType().Name}: {ex.InnerException?.Message ?? ex.Message}");
    }
}
