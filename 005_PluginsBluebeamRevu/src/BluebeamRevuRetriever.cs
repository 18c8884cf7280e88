/*
 * Finds which document a Bluebeam Revu window is showing by matching the window title against the
 * entries of that process's FileModel.bin cache file. PluginRegistrator registers one
 * BluebeamRevuRetriever. GetDocumentInfo takes the document name from the title, refreshes the
 * per-process cache, and looks the name up. The cache file is read again only when its last write
 * time changes. DocumentEntryReader parses the binary records, and the newest entry for each name
 * wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.BluebeamRevu
{
    /// <summary>
    /// A plugin registrator that registers cool stuff into ManicTime.
    /// </summary>
    [Plugin]
    public class PluginRegistrator
    {
        /// <summary>
        /// The instance is created once here, so its per-process dictionaries last for the plugin's
        /// lifetime.
        /// </summary>
        public PluginRegistrator(IServiceRegistry serviceRegistry)
        {
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(new BluebeamRevuRetriever());
        }
    }

    /// <summary>
    /// A cool document detector that retrieves and uses cache folder to detect what is last accessed.
    /// </summary>
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Always)]
    public class BluebeamRevuRetriever : DocumentRetreiverBase
    {
        /// <summary>
        /// Keyed by process id, this holds the cache file's LastWriteTimeUtc at the last read. It
        /// is compared in UpdateCachedFiles to skip re-reading an unchanged file.
        /// </summary>
        readonly Dictionary<int, DateTime> _processCacheTimes = new Dictionary<int, DateTime>();
        /// <summary>
        /// Keyed by process id, this maps each entry Name to its newest DocumentEntry. A process
        /// whose cache file was missing maps to an empty dictionary.
        /// </summary>
        readonly Dictionary<int, ReadOnlyDictionary<string, DocumentEntry>> _cachedDocuments = new Dictionary<int, ReadOnlyDictionary<string, DocumentEntry>>();

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            if (application.ProcessName == null)
                return false;

            // Matches the process name against the two names using ContainsNoCase.
            return new[] { "Revu.Framework", "Revu" }.ContainsNoCase(application.ProcessName);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            var processId = application.ProcessId;

            if (processId == null)
                return null;

            try
            {
                var title = GetDocumentName(application.WindowTitle);
                if (title == null)
                    return null;

                UpdateCachedFiles(processId.Value);

                // Leading '*' characters are trimmed from the title before the lookup by entry
                // name. A missing process entry or name yields null.
                var item =
                    _cachedDocuments.GetValueOrDefault(processId.Value)
                        ?.GetValueOrDefault(title.TrimStart('*'));

                if (item == null)
                {
                    RtDebug.WriteLine("No file " + title + " found.");

                    return null;
                }

                return CreateDocumentInfo(item);
            }
            catch (Exception ex)
            {
                RtDebug.Catch(ex);

                return null;
            }
        }

        private string GetDocumentName(string windowTitle)
        {
            if (string.IsNullOrEmpty(windowTitle))
                return null;

            // The first pattern captures the whole title. The second captures only the text before
            // " - Bluebeam Revu".
            var originalName = GetDocumentNameOrDefault("^(.*Bluebeam Revu x64\\. Build.*)");
            if (originalName == null)
                originalName = GetDocumentNameOrDefault("^(.*) - Bluebeam Revu");

            return originalName;

            string GetDocumentNameOrDefault(string pattern)
            {
                Match match;
                try
                {
                    match = Regex.Match(windowTitle, pattern);
                }
                catch (Exception ex)
                {
                    RtDebug.Catch(ex);
                    return null;
                }

                if (!match.Success && match.Groups.Count < 2)
                    return null;

                // Returns the first capture group, trimmed.
                return match.Groups.Cast<Group>().Skip(1).Select(group => group.Value.Trim()).FirstOrDefault();
            }
        }

        private void UpdateCachedFiles(int processId)
        {
            var processCacheFile = new FileInfo(GetCacheFileName(processId));
            if (!processCacheFile.Exists)
            {
                // The error is logged and the empty dictionary stored only the first time, so a
                // missing file is reported once per process.
                if (!_cachedDocuments.ContainsKey(processId))
                {
                    RtDebug.WriteError("Cache file " + processCacheFile.Name + " not found.");
                    _cachedDocuments.Add(processId, ReadOnlyDictionary<string, DocumentEntry>.Empty);
                }

                return;
            }

            if (_cachedDocuments.GetValueOrDefault(processId) != null)
            {
                // The empty dictionary stored for a missing file is non-null, but no time was
                // recorded for it. Once the file appears, its write time differs from the default,
                // so the file is read.
                if (processCacheFile.LastWriteTimeUtc == _processCacheTimes.GetValueOrDefault(processId))
                    return;
            }

            // Keeps one entry per name, the one with the latest LastModified. For example, two
            // "a.pdf" entries modified at 10:00 and 11:00 leave only the 11:00 one.
            _cachedDocuments[processId] = GetFiles(processCacheFile)
                .Select(file => new { Name = file.Name, Entry = file })
                .GroupBy(pair => pair.Name)
                .Select(group => group.OrderByDescending(pair => pair.Entry.LastModified).First())
                .ToReadOnlyDictionary(pair => pair.Name, pair => pair.Entry);

            // The time is stored even when GetFiles failed and returned nothing. The file is then
            // not retried until it is written again.
            _processCacheTimes[processId] = processCacheFile.LastWriteTimeUtc;
        }

        private DocumentEntry[] GetFiles(FileInfo cacheFile)
        {
            try
            {
                using (var stream = cacheFile.OpenRead())
                using (var reader = new BinaryReader(stream, Encoding.Unicode))
                    return DocumentEntryReader.ReadEntries(reader);
            }
            catch (Exception ex)
            {
                // Any read or parse failure, including a truncated file or bad ticks, ends up here
                // and yields no entries.
                RtDebug.WriteError("Unable to read " + cacheFile.Name + ", exception: {0}", ex);

                return new DocumentEntry[0];
            }
        }

        private DocumentInfo CreateDocumentInfo(DocumentEntry doc)
        {
            var documentInfo = new DocumentInfo();

            documentInfo.DocumentName = doc.Name;
            // FullPath and Name are concatenated with no separator added.
            documentInfo.FullPath = doc.FullPath + doc.Name;
            documentInfo.DocumentType = "Document";
            return documentInfo;
        }

        private string GetCacheFileName(int processId)
        {
            // Each Revu process has its own folder, named with its process id, under local
            // application data.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + string.Format("\\Bluebeam Software\\Revu_BB_{0}", processId) + "\\FileModel.bin";
        }
    }
}

internal class DocumentEntry
{
    public DocumentEntry(string name, string fullPath, DateTime lastModified, int version, string title, string author)
    {
        Name = name;
        FullPath = fullPath;
        LastModified = lastModified;
        Version = version;
        Title = title;
        Author = author;
    }

    public string Name { get; }
    public string FullPath { get; }
    public DateTime LastModified { get; }
    public int Version { get; }
    public string Title { get; }
    public string Author { get; }
}

internal static class DocumentEntryReader
{
    public static DocumentEntry[] ReadEntries(BinaryReader reader)
    {
        // The first two header fields are read only to advance the stream.
        reader.ReadUInt32();
        reader.ReadInt64();
        var count = reader.ReadUInt32();
        // A count of 0 gives an empty array. A count above int.MaxValue turns negative in the
        // cast, and Range then throws. ToArray forces every read before the caller disposes the
        // stream.
        return Enumerable.Range(1, (int)count)
            .Select(index =>
            {
                // Each record starts with an Int64 and an Int32 that are skipped before the entry
                // fields.
                reader.ReadInt64();
                reader.ReadInt32();
                return ReadEntry(reader);
            })
            .ToArray();
    }

    private static DocumentEntry ReadEntry(BinaryReader reader)
    {
        var name = reader.ReadString();
        var fullPath = reader.ReadString();
        // The Int64 is taken as DateTime ticks with Kind Unspecified. An out-of-range value
        // throws.
        var lastModified = new DateTime(reader.ReadInt64());
        var version = reader.ReadInt32();
        var title = reader.ReadString();
        var author = reader.ReadString().Trim();
        return new DocumentEntry(name, fullPath, lastModified, version, title, author);
    }
}
