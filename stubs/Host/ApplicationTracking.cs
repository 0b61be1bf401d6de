// Stand-in for the host's application tracking: what it knows of the active window, the
// documents and statuses that parts report for it, and the contracts those parts implement.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }

        public int? ProcessId { get; set; }

        public string WindowTitle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }

        public string DocumentName { get; set; }

        public string DocumentType { get; set; }

        public string Title { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        Cacheable,
        NonCacheable,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }

        public int CallOrder { get; set; }
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }

        public int ProcessId { get; set; }
    }

    public enum ApplicationStatus
    {
        OpenDocument,
        Private,
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatusPriority
    {
        Medium,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>Asks <see cref="CheckForProcess"/> first, and only for an accepted process asks for the document.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return CheckForProcess(application) ? GetDocumentInfo(application) : null;
        }

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }

    /// <summary>Reads a document from a window through UI Automation.</summary>
    public interface IAutomationDocumentRetreiver
    {
        bool TestRules(nint windowHandle);

        DocumentInfo? GetDocumentFromProcess(nint windowHandle);
    }
}
