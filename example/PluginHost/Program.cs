// The example host: does the host program's part and no more. It builds the service collection
// with the host's services, runs every part's IServiceConfigurator, creates every [Plugin] class,
// then drives the parts' jobs from commands typed on standard input, one a line.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

// The first argument, made absolute, is the data root, with the system temp folder as the
// fallback. Settings go under Data in it, and each part gets its own folder there, named after its
// assembly.
var contentRoot = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "PluginHost");
var settings = new GlobalAppSettings(Path.Combine(contentRoot, "Data"));
var services = new ServiceCollection();
// One registry object serves all four interfaces below, so anything registered through one of them
// can be read through the others.
var registry = new PluginRegistry();
services.AddSingleton(settings);
services.AddLogging();
services.AddSingleton<ITimelineTypeRegistry>(registry);
services.AddSingleton<ISourceTypeRegistry>(registry);
services.AddSingleton<ITimelineFactory>(registry);
services.AddSingleton<ITimelineEntityFactory>(registry);
services.AddSingleton<ITranslator, Translator>();
services.AddSingleton<IPE, PlainTextPasswords>();
services.AddSingleton<TimelinesMessageClient>();
// Timelines by the name given to the "timeline" command; DayView also locks on this dictionary to
// serialise its output.
var timelines = new Dictionary<string, Timeline>();

// Every DLL in the host's folder whose name matches the pattern is loaded as a part. Each part
// gets a context holding its assembly name, its folder and its data folder.
var parts = Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll")
    .Select(Assembly.LoadFrom)
    .Select(a => (Assembly: a, Context: new PluginContext(a.GetName().Name!, Path.GetDirectoryName(a.Location)!, Path.Combine(contentRoot, a.GetName().Name!))))
    .ToArray();

// Configurators run before the provider is built, so their registrations are included in it. Each
// must have exactly one public constructor (Single throws otherwise), and every parameter of it
// receives the part's PluginContext.
foreach (var part in parts)
    foreach (var type in LoadableTypes(part.Assembly).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
    {
        var constructor = type.GetConstructors().Single();
        var configurator = (IServiceConfigurator)constructor.Invoke(constructor.GetParameters().Select(_ => (object)part.Context).ToArray());
        configurator.ConfigureServices(services);
    }

// Built once, so nothing registered after this point can be resolved.
var provider = services.BuildServiceProvider();

var plugins = new List<object>();
// Plugin classes are created after the provider, part by part, with each constructor parameter
// resolved through Resolve.
foreach (var part in parts)
    foreach (var type in LoadableTypes(part.Assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
    {
        var constructor = type.GetConstructors().Single();
        plugins.Add(constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType, part.Context)).ToArray()));
    }

Console.WriteLine($"Loaded {parts.Length} parts, {plugins.Count} plugins; source types: {string.Join(", ", registry.SourceTypes.Keys)}.");
Console.WriteLine("Commands: document <processName> <processId> <title...>, set <key> <value>, timeline <sourceType> <name> <properties.json>, dayview <name> <from> <to>, fetch <name> <startDate> <endDate>.");

string? line;
while ((line = Console.ReadLine()) != null)
{
    // Splitting drops empty entries, so repeated spaces collapse: "document brave 1234 My  page"
    // gives the title "My page".
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    // Any exception from a command is printed, and the loop goes on with the next line.
    try
    {
        switch (words[0])
        {
            // The title may be empty; a process id that is not a number makes int.Parse throw
            // FormatException.
            case "document" when words.Length >= 3:
                Document(words[1], int.Parse(words[2]), string.Join(' ', words.Skip(3)));
                break;
            case "set" when words.Length >= 3:
                settings.Set(words[1], string.Join(' ', words.Skip(2)));
                Console.WriteLine($"{words[1]} = {string.Join(' ', words.Skip(2))}");
                break;
            // Reusing a name replaces the earlier timeline under it.
            case "timeline" when words.Length == 4:
                var timeline = registry.Create(words[1], words[2]);
                timeline.SourceTypeName = words[1];
                timeline.TimelineKey = words[2];
                foreach (var property in JsonDocument.Parse(File.ReadAllText(words[3])).RootElement.EnumerateObject())
                    timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : property.Value.Clone();
                timelines[words[2]] = timeline;
                Console.WriteLine($"timeline {words[2]}: {timeline.GetType().Name}");
                break;
            case "dayview" when words.Length == 4:
                // An unknown timeline name throws KeyNotFoundException, which the catch below
                // prints; dates are parsed with the invariant culture.
                DayView(timelines[words[1]], DateTime.Parse(words[2], CultureInfo.InvariantCulture), DateTime.Parse(words[3], CultureInfo.InvariantCulture));
                break;
            case "fetch" when words.Length == 4:
                var fetched = timelines[words[1]];
                // Dates are passed as DateOnly.DayNumber, the count of days since 0001-01-01, and
                // the fetcher is looked up by the timeline's source type.
                foreach (var activity in registry.ActivityFetchers[fetched.SourceTypeName].Enumerate(fetched,
                             DateOnly.Parse(words[2], CultureInfo.InvariantCulture).DayNumber, DateOnly.Parse(words[3], CultureInfo.InvariantCulture).DayNumber, "", DefaultNodeBehavior.Include))
                    PrintActivity(activity);
                break;
            default:
                Console.WriteLine("Unknown command: " + line);
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Failed: {ex.GetType().Name}: {ex.Message}");
    }
}

// The WPF views can't load without WPF; every other type can.
Type[] LoadableTypes(Assembly assembly)
{
    try
    {
        return assembly.GetTypes();
    }
    catch (ReflectionTypeLoadException ex)
    {
        // Types that failed to load appear as null entries in ex.Types, and OfType removes them.
        return ex.Types.OfType<Type>().ToArray();
    }
}

// A PluginContext parameter receives the part's own context. A Func<T> becomes a delegate that
// asks the provider again on each call. Anything else is resolved once, here, and a missing
// service throws InvalidOperationException.
object Resolve(Type type, PluginContext context)
{
    if (type == typeof(PluginContext))
        return context;
    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
    {
        // A generic arity of 1 and a single IServiceProvider parameter pick the overload
        // GetRequiredService<T>(IServiceProvider), which is then closed over T.
        var resolve = typeof(ServiceProviderServiceExtensions).GetMethod(nameof(ServiceProviderServiceExtensions.GetRequiredService), 1, [typeof(IServiceProvider)])!
            .MakeGenericMethod(type.GetGenericArguments()[0]);
        // Binding the provider as the first argument turns the static extension method into a
        // parameterless Func<T>.
        return Delegate.CreateDelegate(type, provider, resolve);
    }
    return provider.GetRequiredService(type);
}

void Document(string processName, int processId, string title)
{
    // Every IDocumentRetreiver is asked with the same ApplicationInfo, built from the command's
    // words.
    var application = new ApplicationInfo { ProcessName = processName, ProcessId = processId, WindowTitle = title };
    foreach (var retreiver in provider.GetServices<IDocumentRetreiver>())
        PrintDocument(retreiver.GetType().Name, () => retreiver.GetDocument(application));
    // There are no windows here: a UI Automation retriever is asked about window handle 0.
    foreach (var retreiver in provider.GetServices<IAutomationDocumentRetreiver>())
        PrintDocument(retreiver.GetType().Name, () => retreiver.GetDocumentFromProcess(0));
    // A null status prints as "none".
    var process = new ActiveProcess { ProcessName = processName, ProcessId = processId };
    foreach (var statusProvider in provider.GetServices<IApplicationStatusProvider>())
        Console.WriteLine($"{statusProvider.GetType().Name}: status={statusProvider.GetApplicationStatus(process, 0)?.ToString() ?? "none"}");
}

// Each retriever's failure is caught on its own, so one failing does not stop the rest; the
// message comes from the inner exception when there is one.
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

// Prints each result or failure as the loader reports it, until every timeline has been reported.
void DayView(Timeline timeline, DateTime from, DateTime to)
{
    // Starts at zero, so Wait blocks until the callback has run and called Release.
    using var reported = new SemaphoreSlim(0);
    // Only this timeline is passed, with a null state value; the callback may run on another
    // thread.
    registry.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { { timeline, null! } }, from, to, (results, error) =>
    {
        lock (timelines)
        {
            foreach (var (loaded, result) in results)
            {
                // An error is reported against every timeline listed in that callback.
                if (error != null)
                    Console.WriteLine($"{loaded.DisplayName}: failed: {error.GetType().Name}: {error.Message}");
                else
                {
                    Console.WriteLine($"{loaded.DisplayName}: {result.Activities.Length} activities, {result.Folders.Length} folders");
                    foreach (var activity in result.Activities)
                        PrintActivity(activity);
                }
            }
        }
        reported.Release();
    });
    // Wait returns at the first Release. After a minute the method gives up, returns and disposes
    // the semaphore.
    if (!reported.Wait(TimeSpan.FromMinutes(1)))
        Console.WriteLine("No result within a minute.");
}

void PrintActivity(Activity activity)
{
    // The colour is cut to its low 24 bits and printed as six hex digits, so 0xFF3366CC prints as
    // #3366cc; a missing group prints empty fields.
    Console.WriteLine($"  {activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} {activity.DisplayName}" +
                      $" [group {activity.Group?.DisplayName}, color #{activity.Group?.Color & 0xFFFFFF:x6}{(activity.IsActive ? "" : ", inactive")}]");
}
