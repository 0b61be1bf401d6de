/*
 * Tests the CustomTitle plugin, which turns window titles into documents by the rules in a
 * tab-separated local rules file. Each test works in its own temporary root with Data, Content and
 * Assembly folders. It writes rules, starts the part as the host does, and asks the retriever for
 * documents from process names and titles. The tests cover rule matching, picking up an edited
 * file, moving an older shared rules file into the local one, and the jump-list setting. Dispose
 * disposes the retriever and deletes the whole root.
 */
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.CustomTitle;

namespace Plugins.Tests;

public class CustomTitleTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("customtitle").FullName;
    private readonly GlobalAppSettings settings;
    /// <summary>
    /// Set only by Start, so Dispose skips the retriever when a test never started the part.
    /// </summary>
    private ServiceProvider? provider;

    public CustomTitleTests()
    {
        settings = new GlobalAppSettings(Path.Combine(root, "Data"));
    }

    private string LocalRules => Path.Combine(root, "Content", "LocalCustomTitle.rules.txt");

    private string SharedRules => Path.Combine(root, "Data", "CustomTitle_rules.json");

    /// <summary>Creates the part as the host does: its configurator, then its [Plugin] class.</summary>
    private IDocumentRetreiver Start()
    {
        // The host's settings are registered from outside, so a test can change one after start-up
        // and see the effect without restarting the part.
        provider = Parts.Configure(new CustomTitlePluginServiceConfigurator(new PluginContext("Plugins.CustomTitle", Path.Combine(root, "Assembly"), Path.Combine(root, "Content"))),
            services => services.AddSingleton(settings));
        // The plugin class is created only for its construction; the test keeps no reference to
        // it.
        ActivatorUtilities.CreateInstance<CustomTitlePlugin>(provider);
        return provider.GetRequiredService<IDocumentRetreiver>();
    }

    private static DocumentInfo Get(IDocumentRetreiver retreiver, string processName, string title)
    {
        return retreiver.GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = 12, WindowTitle = title });
    }

    private void WriteLocalRules(params string[] rules)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LocalRules)!);
        File.WriteAllText(LocalRules, string.Join(Environment.NewLine, rules));
    }

    [Fact]
    public void Rules_give_documents_from_window_titles()
    {
        // Each line is a process name, a regex and further tab-separated fields. The code rule
        // puts a replacement in its ninth field: "$1 source" applied to "Main.cs - Code" gives
        // "Main source - Code".
        WriteLocalRules(
            "CustomTitle\t(.*)",
            "notepad\t(.*) - Notepad",
            "word\t(.*)\\.docx - Word\t\t\t(.*) - Word",
            "code\t(\\w+)\\.cs\t\t\t\t\t\t$1 source");
        var retreiver = Start();

        // The process name "Notepad" matches the rule "notepad", so the name compare ignores case.
        var notepad = Get(retreiver, "Notepad", "report.txt - Notepad");
        Assert.Equal(("report.txt", "report.txt", "FilePath"), (notepad.DocumentName, notepad.DocumentGroupName, notepad.DocumentType));
        var word = Get(retreiver, "word", "plan.docx - Word");
        // One Word title gives two different results: the name "plan.docx" and the group "plan".
        Assert.Equal(("plan.docx", "plan"), (word.DocumentName, word.DocumentGroupName));
        Assert.Equal("Main source - Code", Get(retreiver, "code", "Main.cs - Code").DocumentName);
        // The code rule's regex needs \w+\.cs, so "readme.md" gives no document. The CustomTitle
        // process gets none either, although its rule matches any title, and calc has no rule.
        Assert.Null(Get(retreiver, "code", "readme.md - Code"));
        Assert.Null(Get(retreiver, "CustomTitle", "header"));
        Assert.Null(Get(retreiver, "calc", "report.txt - Notepad"));
    }

    [Fact]
    public void Edited_rules_are_read_again()
    {
        WriteLocalRules("notepad\t(.*) - Notepad");
        var retreiver = Start();
        Assert.Equal("a.txt", Get(retreiver, "notepad", "a.txt - Notepad").DocumentName);

        WriteLocalRules("notepad\t(.*)\\.txt - Notepad");

        // Polls for up to 100 × 50 ms = 5 s until the new rule shows. Each round uses a fresh
        // title (b0, b1, …) so that a document cached for an earlier title cannot hide the reload.
        for (var i = 0; i < 100 && Get(retreiver, "notepad", $"b{i}.txt - Notepad").DocumentName != $"b{i}"; i++)
            Thread.Sleep(50);
        Assert.Equal("c", Get(retreiver, "notepad", "c.txt - Notepad").DocumentName);
    }

    [Fact]
    public void Shared_rules_move_to_the_local_file_at_start_up()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SharedRules)!);
        File.WriteAllText(SharedRules, "notepad\t(.*) - Notepad");

        var retreiver = Start();

        // The shared file is deleted, and its text is copied byte for byte into the local file.
        Assert.False(File.Exists(SharedRules));
        Assert.Equal("notepad\t(.*) - Notepad", File.ReadAllText(LocalRules));
        Assert.Equal("a.txt", Get(retreiver, "notepad", "a.txt - Notepad").DocumentName);
    }

    [Fact]
    public void Without_shared_rules_an_empty_local_file_is_made_and_an_empty_shared_file_is_deleted()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SharedRules)!);
        File.WriteAllText(SharedRules, "[]");

        var retreiver = Start();

        Assert.False(File.Exists(SharedRules));
        // Even an empty "[]" shared file is moved, and it yields no rules.
        Assert.Equal("[]", File.ReadAllText(LocalRules));
        Assert.Null(Get(retreiver, "notepad", "a.txt - Notepad"));
    }

    [Fact]
    public void The_jump_list_path_is_the_document_when_the_setting_is_on()
    {
        var jumpLists = Path.Combine(root, "config", "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        Directory.CreateDirectory(jumpLists);
        // Lines of time and path. Two paths end in report.txt, and the later-dated one (/docs) is
        // expected to win.
        File.WriteAllLines(Path.Combine(jumpLists, "notepad.automaticDestinations-ms"),
            ["2026-12-01T10:00:00Z\t/old/report.txt", "2026-12-10T10:00:00Z\t/docs/report.txt", "2026-12-11T10:00:00Z\t/docs/other.txt"]);
        // Points the jump-list lookup at the temporary config folder. This is a process-wide
        // variable.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        WriteLocalRules("notepad\t(.*) - Notepad");
        var retreiver = Start();
        Assert.Equal("report.txt", Get(retreiver, "notepad", "report.txt - Notepad").DocumentName);

        // Turned on after start-up; the next lookup uses it.
        settings.Set("enable-jump-list-url-parser", "true");

        // Another title, so the document cached for the first one is not used.
        Assert.Equal("/docs/report.txt", Get(retreiver, "notepad", "report.txt - Notepad ").DocumentName);
        // A name with no matching jump-list entry keeps the name taken from the title.
        Assert.Equal("unknown.txt", Get(retreiver, "notepad", "unknown.txt - Notepad").DocumentName);
    }

    public void Dispose()
    {
        provider?.GetRequiredService<CustomTitleRetreiver>().Dispose();
        Directory.Delete(root, true);
    }
}
