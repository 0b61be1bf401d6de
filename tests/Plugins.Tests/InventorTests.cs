/*
 * Checks the Inventor document retriever. A process with another name gets null without any call
 * to Inventor. An Inventor process, with its name in any letter case, is asked through COM, which
 * throws a COMException when no Inventor is running.
 */
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.AutoDeskInventor;

namespace Plugins.Tests;

public class InventorTests
{
    private readonly IDocumentRetreiver retreiver = Parts.Configure(new AutoDeskInventorPluginServiceConfigurator()).GetRequiredService<IDocumentRetreiver>();

    [Fact]
    public void Other_processes_are_never_asked_for_a_document()
    {
        Assert.Null(retreiver.GetDocument(new ApplicationInfo { ProcessName = "notepad", ProcessId = 1, WindowTitle = "Part1.ipt" }));
    }

    [Fact]
    public void Inventor_is_asked_whatever_the_case_of_its_name_and_answers_that_it_is_not_running()
    {
        Assert.Throws<COMException>(() => retreiver.GetDocument(new ApplicationInfo { ProcessName = "INVENTOR", ProcessId = 7, WindowTitle = "Part1.ipt" }));
    }
}
