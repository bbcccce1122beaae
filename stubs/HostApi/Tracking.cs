// Stand-in for the host's API: the service configurator and the tracker's document and status types.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace ManicTime.Client.Tracker.EventTracking
{
    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public IntPtr WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentName { get; set; }
        public string DocumentGroupName { get; set; }
        public string DocumentType { get; set; }
        public string Title { get; set; }

        public override string ToString() => $"{DocumentType}: {DocumentName} [{DocumentGroupName}] {Title}";
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    public enum DocumentCacheOption
    {
        None,
        CacheByDocumentName
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
    }

    /// <summary>Asks for the document only when the retriever recognises the process.</summary>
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
        Secured
    }

    public enum ApplicationStatusPriority
    {
        Low,
        Normal,
        High
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }
}
