// Stand-in for the host application's tracker SDK (not the real host): the types that document
// retrievers and application status providers are written against.
using System.Reflection;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>The active window as the host sees it.</summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public int? ProductMajorPart { get; set; }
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
        None,
        ApplicationWithDocument,
        DocumentAndApplication,
        PerProcess,
        SQLite,
        CacheFailedItems
    }

    /// <summary>How the host caches a retriever's answers and in which order it asks the retrievers.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }

        public static int GetCallOrder(object retreiver) =>
            retreiver.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0;
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>A retriever that answers only for its own process.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Active,
        IncognitoBrowser
    }

    public enum ApplicationStatusPriority
    {
        Normal,
        AboveGlobalInputDetection
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
    }
}
