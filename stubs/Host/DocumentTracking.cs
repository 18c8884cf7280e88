// Stand-in for the host's document tracking types: what it knows of an application window,
// the document a retriever answers for it, its cache, and the retriever's base class.
using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public class ApplicationInfo
    {
        public string ExecutableName { get; set; }
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string WindowTitle { get; set; }
        public IntPtr WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentName { get; set; }
        public string FullPath { get; set; }
        public string DocumentType { get; set; }
    }

    public enum DocumentCacheOption
    {
        CacheFully,
        ByPath,
        ClearOnWindowTitleChange,
        Always,
        Secure
    }

    // What the host remembers of the document it answered for one application window.
    public class DocumentCache
    {
        private readonly ApplicationInfo application;
        private readonly DocumentCacheOption option;

        public DocumentCache(ApplicationInfo application, DocumentInfo documentInfo, DocumentCacheOption option)
        {
            this.application = application;
            this.option = option;
            DocumentInfo = documentInfo;
        }

        public DocumentInfo DocumentInfo { get; }

        public bool IsSecure => option == DocumentCacheOption.Secure;

        // The same process and window title.
        public bool EqualsIgnoringCsharpFileName(ApplicationInfo other)
        {
            return application.ProcessId == other.ProcessId && application.ExecutableName == other.ExecutableName && application.WindowTitle == other.WindowTitle;
        }
    }

    public static class StringExtensions
    {
        public static bool Contains(this string text, string value, StringComparison comparison)
        {
            return text.IndexOf(value, comparison) >= 0;
        }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
    }

    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return CheckForProcess(application) ? GetDocumentInfo(application) : null;
        }

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}
