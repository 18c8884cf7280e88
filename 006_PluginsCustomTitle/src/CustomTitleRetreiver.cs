/*
 * Finds the document behind an application window by matching its title against recent files from
 * jump lists, with a cache per window handle. CheckForProcess admits a titled window only while
 * the jump list retriever is enabled. GetDocumentInfo tries that window's cache, gives up when its
 * retries are used, and otherwise asks the jump list for the title's file part. A hit is logged,
 * cached and returned; Dispose turns the shared retriever off.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.CustomTitle
{
    public class CustomTitleRetreiver : DocumentRetreiverBase, IDisposable
    {
        private readonly Action<string> _logDataAccess;
        private readonly Action<string> _logReadAccess;
        private readonly JumpListRecentFileRetriever _jumpListRetriever;
        private readonly LruCache<IntPtr, RecentFileCache> _windowCaches;

        public string Store { get; }

        public CustomTitleRetreiver(Action<string> logDataAccess, Action<string> logReadAccess, JumpListRecentFileRetriever jumpListRetriever)
        {
            _logDataAccess = logDataAccess;
            _logReadAccess = logReadAccess;
            _jumpListRetriever = jumpListRetriever;
            _windowCaches = new LruCache<IntPtr, RecentFileCache>(256, TimeSpan.FromMinutes(10));
            Store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Plugins.CustomTitle", "CustomTitle.settings");
        }

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return _jumpListRetriever.IsEnabled && !string.IsNullOrEmpty(application.WindowTitle);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            var cache = _windowCaches.Get(application.WindowHandle);
            if (cache == null)
            {
                cache = new RecentFileCache();
                _windowCaches.Set(application.WindowHandle, cache);
            }

            var cached = cache.GetOrClearFromCache(application);
            if (cached != null)
            {
                return cached;
            }

            if (cache.CheckJumpListFileRetryExceeded(false))
            {
                return null;
            }

            // The part before the last " - " is the file name: "notes.txt - Editor" gives
            // "notes.txt"; a title without it, or starting with it, is used whole.
            var separator = application.WindowTitle.LastIndexOf(" - ", StringComparison.Ordinal);
            var fileName = separator > 0 ? application.WindowTitle.Substring(0, separator) : application.WindowTitle;
            var recentFile = _jumpListRetriever.FindRecentFile(application.WindowHandle.ToInt32(), fileName);
            // A disabled retriever answers a default tuple, whose null Title also lands here.
            if (recentFile.Title == null)
            {
                cache.CheckJumpListFileRetryExceeded();
                return null;
            }

            _logReadAccess(recentFile.App);
            _logDataAccess(recentFile.Title);
            // DocumentName is the last part of the path, e.g. C:\docs\a.txt gives a.txt.
            var document = new DocumentInfo
            {
                DocumentName = Path.GetFileName(recentFile.Title),
                FullPath = recentFile.Title,
                DocumentType = "Document"
            };
            cache.Cache(application, document);
            return document;
        }

        public void Dispose()
        {
            _jumpListRetriever.SetIsEnabled(false);
        }
    }
}
