/*
 * Matches a window title against the entries of Windows jump-list files to recover the full path,
 * the app id and the last-modified time of the document shown in that window.
 * JumpListRecentFileRetriever scans the AutomaticDestinations folder and reloads a list only when
 * its file's write time is newer than the stored one. It drops lists older than three minutes and
 * picks the newest entry whose file name equals the title, allowing one extension.
 * PluginRegistrator builds that retriever and a CustomTitleRetreiver, registers the latter as the
 * document service, migrates an old settings file into the resolver's store, and turns the
 * retriever on or off from an app setting. RecentFileCache keeps one document per window handle
 * and counts failed jump-list lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public partial class JumpListRecentFileRetriever
    {
        /// <summary>
        /// Used both to drop loaded lists in IsExpired and to skip old files on disk in
        /// IsRecentAndNotExcluded; set to three minutes.
        /// </summary>
        private readonly TimeSpan _maxAge;
        private readonly TimeSpan _refreshInterval;
        /// <summary>
        /// Compared exactly, case-sensitively, with a jump-list file's name without its extension.
        /// </summary>
        private readonly string[] _excludedAppIds;
        /// <summary>
        /// Entries are added under the jump-list file's name without extension, together with that
        /// file's write time.
        /// </summary>
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _destinationLists;
        /// <summary>
        /// Read by FindDestinationListForApplication to turn a window handle into the key of a
        /// destination list.
        /// </summary>
        private readonly LruCache<int, string> _windowAppIds;
        /// <summary>
        /// Guards _updateStarted so that concurrent enables cannot both start the background task.
        /// </summary>
        private readonly object _syncRoot;

        /// <summary>
        /// Only ever set to true here, so once the task has started, later enables do not queue
        /// another.
        /// </summary>
        private bool _updateStarted;
        private bool _isEnabled;

        public bool IsEnabled
        {
            get => _isEnabled;
            private set => _isEnabled = value;
        }

        /// <summary>
        /// Enabling may start the background refresh; disabling only clears the flag and does not
        /// stop a task already running.
        /// </summary>
        public void SetIsEnabled(bool enabled)
        {
            IsEnabled = enabled;
            if (enabled)
            {
                UpdateAutoDestListAsync();
            }
        }

        /// <summary>
        /// Refreshes every recent list from disk, then searches all loaded lists.
        /// </summary>
        private (string Title, string App, DateTimeOffset? DocumentTime) FindTitleForWindowHandle(string windowTitle)
        {
            UpdateDestinationLists();
            return FindTitleForWindowHandle(windowTitle,
                _destinationLists.Values.ToArray());
        }

        /// <summary>
        /// Tries the window's own list first, rechecking only its source file. If that finds
        /// nothing, it falls back to a full rescan and a search across every list. An all-null
        /// result equals the default tuple, which is how "no match" is detected.
        /// </summary>
        private (string Title, string App, DateTimeOffset? DocumentTime) FindTitleForWindowHandle(AutomaticDestinationWithTimestamp destinationList, string windowTitle)
        {
            UpdateDestinationLists(destinationList);
            var recentFile = FindTitleForWindowHandle(windowTitle, destinationList);
            if (!recentFile.Equals(default((string, string, DateTimeOffset?))))
            {
                return recentFile;
            }
            return FindTitleForWindowHandle(windowTitle);
        }

        /// <summary>
        /// Returns null when the handle has no cached app id or no list is loaded under that id.
        /// </summary>
        private AutomaticDestinationWithTimestamp FindDestinationListForApplication(int windowHandle)
        {
            var appUserModelId = _windowAppIds.Get(windowHandle);
            if (appUserModelId == null)
            {
                return null;
            }
            return _destinationLists.GetValueOrDefault(appUserModelId);
        }

        /// <summary>
        /// Path.Contains is only a loose prefilter; the final match is the newest entry whose file
        /// name passes ArePathsEqual. For example, the title "report" keeps "C:\docs\report.docx"
        /// (file name "report.docx", remainder ".docx") and rejects "C:\docs\reports.docx".
        /// </summary>
        private (string Title, string App, DateTimeOffset? DocumentTime) FindTitleForWindowHandle(string windowTitle, params AutomaticDestinationWithTimestamp[] destinationLists)
        {
            var newestMatch = destinationLists
                .SelectMany(l => l.AutomaticDestination.DestListEntries
                    .Select(l1 => new
                    {
                        Entry = l1,
                        AppId = l.AutomaticDestination.AppId.AppId,
                    }))
                .Where(l => l.Entry.Path.Contains(windowTitle, StringComparison.OrdinalIgnoreCase))
                .Select(l =>
                {
                    // If Path.GetFileName throws on an entry's path, that entry is skipped instead
                    // of failing the whole search.
                    try
                    {
                        return new
                        {
                            l.Entry.Path,
                            FileName = Path.GetFileName(l.Entry.Path),
                            l.Entry.LastModified,
                            l.AppId,
                        };
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                })
                .Where(l => l != null)
                .OrderByDescending(l => l.LastModified)
                .ToArray()
                .FirstOrDefault(l => ArePathsEqual(l.FileName, windowTitle));

            var title = newestMatch != null ? newestMatch.Path : null;
            var app = newestMatch != null ? newestMatch.AppId : null;
            DateTimeOffset? documentTime = newestMatch != null ? newestMatch.LastModified : default(DateTimeOffset?);

            return (title, app, documentTime);
        }

        /// <summary>
        /// With invalidateIfSame set, only that list's source file is rechecked, and the age and
        /// exclusion filters are not applied to it. A list is reloaded when it is missing or its
        /// file's write time is newer than the stored timestamp.
        /// </summary>
        private void UpdateDestinationLists(AutomaticDestinationWithTimestamp invalidateIfSame = null)
        {
            var recentFiles = GetRecentFiles(invalidateIfSame != null ? invalidateIfSame.AutomaticDestination.SourceFile : null);

            foreach (var recentFile in recentFiles)
            {
                var dest = _destinationLists.GetValueOrDefault(recentFile.DisplayName);
                if (dest == null || recentFile.LastAccessed > dest.Timestamp)
                {
                    var automaticDestination = JumpList.JumpList.LoadAutoJumplist(recentFile.FullPath);
                    _destinationLists[recentFile.DisplayName] = new AutomaticDestinationWithTimestamp(automaticDestination, recentFile.LastAccessed);
                }
            }

            // App ids are collected into an array first so the dictionary is not changed while its
            // values are being enumerated.
            var expiredAppIds = _destinationLists.Values.Where(IsExpired).Select(i => i.AutomaticDestination.AppId.AppId).ToArray();
            foreach (var expiredAppId in expiredAppIds)
            {
                _destinationLists.Remove(expiredAppId);
            }
        }

        /// <summary>
        /// A single file is stat'ed directly. With null, the whole recent folder is listed and
        /// filtered.
        /// </summary>
        private RecentFileInfo[] GetRecentFiles(string file)
        {
            if (file != null)
            {
                var fileInfo = new FileInfo(file);

                var recentFile = RecentFileInfo.Create(file, fileInfo.LastWriteTimeUtc);
                return new[] { recentFile };
            }

            // Lists %APPDATA%\Microsoft\Windows\Recent\AutomaticDestinations and keeps files
            // written within _maxAge whose names are not excluded.
            return new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Windows\Recent\AutomaticDestinations")
                .GetFiles("*.automaticDestinations-ms")
                .Select(f => RecentFileInfo.Create(f.FullName, f.LastWriteTimeUtc))
                .Where(IsRecentAndNotExcluded).ToArray();
        }

        /// <summary>
        /// Despite the name, this returns at once: it queues TryGetRecentDestLists on the thread
        /// pool. The check and the flag set share the lock so the work is queued at most once per
        /// instance.
        /// </summary>
        private void UpdateAutoDestListAsync()
        {
            lock (_syncRoot)
            {
                if (_updateStarted)
                {
                    return;
                }

                Task.Run(() => TryGetRecentDestLists());
                _updateStarted = true;
            }
        }

        public JumpListRecentFileRetriever()
        {
            _maxAge = TimeSpan.FromMinutes(3);
            _refreshInterval = TimeSpan.FromMinutes(3);
            _excludedAppIds = new[]
            {
                "msedge",
                "chrome"
            };
            _destinationLists = new Dictionary<string, AutomaticDestinationWithTimestamp>();
            _windowAppIds = new LruCache<int, string>(256, TimeSpan.FromMinutes(1));
            _syncRoot = new object();
        }

        /// <summary>
        /// Case-insensitive check that file1 is file2, optionally followed by a single extension.
        /// ("report.docx", "report") and ("report", "report") give true. ("report.old.docx",
        /// "report") gives false because the remainder has two dots. A null or empty file1 gives
        /// false.
        /// </summary>
        internal static bool ArePathsEqual(string file1, string file2)
        {
            if (string.IsNullOrEmpty(file1))
            {
                return false;
            }

            if (!file1.StartsWith(file2, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var remainder = file1.Substring(file2.Length);
            // The remainder must start with a dot and contain no other dot, so exactly one
            // extension is allowed.
            if (remainder.StartsWith(".") && remainder.IndexOf('.') == remainder.LastIndexOf('.'))
            {
                return true;
            }

            return remainder == string.Empty;
        }

        /// <summary>
        /// The timestamp is the jump-list file's write time, so a list written at 10:00 UTC expires
        /// after 10:03 UTC, no matter when it was loaded.
        /// </summary>
        private bool IsExpired(AutomaticDestinationWithTimestamp arg)
        {
            return arg.Timestamp.Add(_maxAge) < DateTime.UtcNow;
        }

        /// <summary>
        /// Age is checked first; exclusion only matters for files written within _maxAge.
        /// </summary>
        private bool IsRecentAndNotExcluded(RecentFileInfo recentFile)
        {
            if (recentFile.LastAccessed.Add(_maxAge) > DateTime.UtcNow)
            {
                return !_excludedAppIds.Contains(recentFile.DisplayName);
            }

            return false;
        }

        internal class RecentFileInfo
        {
            private readonly string _fullPath;
            private readonly string _displayName;
            private readonly DateTime _lastAccessed;
            public string FullPath => _fullPath;
            public string DisplayName => _displayName;
            public DateTime LastAccessed => _lastAccessed;

            public RecentFileInfo(string fullPath, string displayName, DateTime lastAccessed)
            {
                _fullPath = fullPath;
                _displayName = displayName;
                _lastAccessed = lastAccessed;
            }

            /// <summary>
            /// The display name is the file name without its last extension, so
            /// "x.automaticDestinations-ms" becomes "x". That name is used as the dictionary key
            /// and for exclusion.
            /// </summary>
            public static RecentFileInfo Create(string automaticDestinationsPath, DateTime lastAccessed)
            {
                var displayName = Path.GetFileNameWithoutExtension(automaticDestinationsPath);
                return new RecentFileInfo(automaticDestinationsPath, displayName, lastAccessed);
            }
        }
    }

    /// <summary>
    /// Plugin entry point: wires the retriever into the title resolver and keeps the retriever's
    /// enabled state in step with app settings.
    /// </summary>
    [Plugin]
    public class PluginRegistrator : IDisposable
    {
        private readonly CustomTitleRetreiver _titleResolver;
        private readonly JumpListRecentFileRetriever _jumpListRetreiver;
        private readonly IDisposable appSettingsChangesSubscription;

        public PluginRegistrator(
            GlobalAppSettings appSettings,
            IServiceRegistry serviceRegistry, PluginContext pluginContext)
        {
            // One snapshot supplies both the data folder for migration and the initial enabled
            // state.
            IGlobalAppSettingsSnapshot appSettingsSnapshot = appSettings.GetSnapshot();

            _jumpListRetreiver = new JumpListRecentFileRetriever();
            _titleResolver = new CustomTitleRetreiver(pluginContext.LogDataAccess,
                pluginContext.LogReadAccess,
                _jumpListRetreiver);
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(_titleResolver);

            // Moves a legacy CustomTitle.settings from the data folder into the resolver's store
            // before a placeholder might be written there.
            MigrateSetting(appSettingsSnapshot.DataFolder + @"\CustomTitle.settings",
                _titleResolver.Store);

            // Runs after MigrateSetting, so the single-space placeholder is written only when
            // nothing was moved in.
            MigrateAppSettingValue(_titleResolver.Store);

            // Applies the current snapshot right after subscribing, so the initial state does not
            // wait for the first change.
            appSettingsChangesSubscription = appSettings.SafeSubscribe(OnAppSettingsChanged);
            OnAppSettingsChanged(appSettingsSnapshot);
        }

        private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot appSettings)
        {
            // A missing or null setting is read as false, leaving jump-list lookup off.
            var settingsEnabled = appSettings.Get<bool?>("ParcsChangeApplicationTitlePlugin.AutomaticDestList");
            var enabled = settingsEnabled.GetValueOrDefault();

            _jumpListRetreiver.SetIsEnabled(enabled);
        }

        /// <summary>
        /// Cases in order: no source means nothing to do; a source holding only a single space is
        /// deleted; a missing destination receives the moved source; a destination holding only the
        /// single-space placeholder is replaced. Otherwise the source is left in place. Any
        /// exception is logged and swallowed.
        /// </summary>
        private void MigrateSetting(string sourceFile,
            string destinationFile)
        {
            try
            {
                if (!File.Exists(sourceFile))
                {
                    return;
                }

                if (string.Equals(File.ReadAllText(sourceFile), " "))
                {
                    File.Delete(sourceFile);
                    return;
                }

                if (!File.Exists(destinationFile))
                {
                    EnsureDirectoryExists(destinationFile);
                    File.Move(sourceFile, destinationFile);
                    return;
                }

                if (string.Equals(File.ReadAllText(destinationFile), " "))
                {
                    File.Delete(destinationFile);
                    File.Move(sourceFile, destinationFile);
                }
            }
            catch (Exception exception)
            {
                Logger.Exception(exception);
            }
        }

        /// <summary>
        /// Creates the store holding a single space when it is missing; MigrateSetting treats that
        /// content as a replaceable placeholder. Errors are logged, not thrown.
        /// </summary>
        private void MigrateAppSettingValue(string settingsFile)
        {
            try
            {
                if (File.Exists(settingsFile))
                {
                    return;
                }

                EnsureDirectoryExists(settingsFile);
                File.WriteAllText(settingsFile, " ");
                Logger.Info("Migration succeeded! Reset from file {0}", settingsFile);
            }
            catch (Exception exception)
            {
                Logger.Exception(exception);
            }
        }

        /// <summary>
        /// Path.GetDirectoryName returns null for a root path; nothing is created then.
        /// </summary>
        private static void EnsureDirectoryExists(string file)
        {
            var directory = Path.GetDirectoryName(file);
            if (directory == null)
            {
                return;
            }

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Ends the settings subscription before disposing the resolver.
        /// </summary>
        public void Dispose()
        {
            appSettingsChangesSubscription?.Dispose();
            _titleResolver.Dispose();
        }
    }

    /// <summary>
    /// Single-slot cache of the last document found, plus a counter of jump-list lookup retries.
    /// </summary>
    public class RecentFileCache
    {
        private TrackedDocumentCache _cache;
        /// <summary>
        /// Reset only when a cached entry fails to match; Cache does not reset it.
        /// </summary>
        public int _retryCount;

        /// <summary>
        /// Replaces any earlier entry, always with the Secure option.
        /// </summary>
        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            _cache = new TrackedDocumentCache(applicationInfo,
                documentInfo,
                DocumentCacheOption.Secure);
        }

        /// <summary>
        /// A hit returns the cached document. A miss on a cached entry clears it and resets the
        /// retry count. An empty cache just returns null.
        /// </summary>
        public DocumentInfo GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (_cache != null)
            {
                if (_cache.MatchesApplication(applicationInfo))
                {
                    return _cache.DocumentInfo;
                }

                _cache = null;
                _retryCount = 0;
            }

            return null;
        }

        /// <summary>
        /// Each counted call also drops the cached entry. With incrementCounter false it only
        /// reports the state. The limit is passed on the seventh counted call (count 7 &gt; 6).
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _cache = null;
                _retryCount += 1;
            }

            return _retryCount > 6;
        }

        /// <summary>
        /// Remembers the window handle of the application the document was cached for.
        /// </summary>
        internal class TrackedDocumentCache : DocumentCache
        {
            private IntPtr _handle;
            public IntPtr Handle
            {
                get => _handle;
                set => _handle = value;
            }

            public TrackedDocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption option) : base(applicationInfo, documentInfo, option)
            {
                Handle = applicationInfo.WindowHandle;
            }

            /// <summary>
            /// Matches only when the base reports IsSecure, the window handle is the same, and
            /// EqualsIgnoringCsharpFileName agrees.
            /// </summary>
            public bool MatchesApplication(ApplicationInfo applicationInfo)
            {
                if (base.IsSecure)
                {
                    var windowHandle = applicationInfo.WindowHandle;
                    if (windowHandle == Handle)
                    {
                        return EqualsIgnoringCsharpFileName(applicationInfo);
                    }
                }
                return false;
            }
        }
    }

    /// <summary>
    /// Strongly typed access to the Plugins.CustomTitle.Resources resource set in this assembly.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resource
    {
        private static System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resource()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager Manager
        {
            get
            {
                // The manager is created on first access and reused afterwards.
                var temp_manager = resourceMan;
                if (ReferenceEquals(temp_manager, null))
                {
                    temp_manager = new global::System.Resources.ResourceManager("Plugins.CustomTitle.Resources", typeof(Resource).Assembly);
                    resourceMan = temp_manager;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            // While null, ResourceManager lookups use the current UI culture.
            get => resourceCulture;
            set => resourceCulture = value;
        }

        /// <summary>
        /// Reads the resource stored under the key "Version".
        /// </summary>
        internal static string DefaultText => Manager.GetString("Version", resourceCulture);
    }
}
