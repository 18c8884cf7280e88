/*
 * Tests document retrievers from several plugin assemblies, created the way the host creates them.
 * Register loads the assembly of a registrator type with null settings and returns its only
 * retriever; Program.Describe builds the application info from an executable path, a window title
 * and a process id. WriteRevuCache writes the binary cache file that one retriever reads from a
 * folder named after the process id, so the tests use process ids that are unlikely to belong to
 * running processes and delete those folders afterwards. The theory checks that the COM-based
 * retrievers reject other executables before reaching COM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Tests
{
    public class DocumentRetrieverTests
    {
        /// <summary>
        /// Executable path the cache-reading retriever is expected to accept.
        /// </summary>
        private const string RevuExe = @"C:\Program Files\Bluebeam Software\Bluebeam Revu\Revu.exe";

        private static IDocumentRetreiver Register(Type pluginType)
        {
            var registry = new ServiceRegistry();
            Program.CreatePlugins(pluginType.Assembly, Program.Services(registry, null));
            return registry.Instances.OfType<IDocumentRetreiver>().Single();
        }

        /// <summary>
        /// The folder name ends in the process id, so each window's process has its own cache.
        /// </summary>
        private static string RevuCacheFolder(int processId)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bluebeam Software", "Revu_BB_" + processId);
        }

        /// <summary>
        /// Writes a header (uint 1, long 0, uint entry count) and then, per entry, a long and an
        /// int of zero, the name and folder as length-prefixed UTF-16 strings, the time as a tick
        /// count, an int 1, and two more strings.
        /// </summary>
        private static void WriteRevuCache(int processId, params (string Name, string Folder, DateTime LastModified)[] entries)
        {
            Directory.CreateDirectory(RevuCacheFolder(processId));
            using (var writer = new BinaryWriter(File.Create(Path.Combine(RevuCacheFolder(processId), "FileModel.bin")), Encoding.Unicode))
            {
                writer.Write(1u);
                writer.Write(0L);
                writer.Write((uint)entries.Length);
                foreach (var entry in entries)
                {
                    writer.Write(0L);
                    writer.Write(0);
                    writer.Write(entry.Name);
                    writer.Write(entry.Folder);
                    // DateTime.Ticks is written here, not a FILETIME value.
                    writer.Write(entry.LastModified.Ticks);
                    writer.Write(1);
                    writer.Write("Title");
                    writer.Write("Author ");
                }
            }
        }

        [Fact]
        public void RevuAnswersTheNewestCachedDocumentOfTheTitle()
        {
            const int processId = 917001;
            try
            {
                // Two entries share the name plan.pdf in different folders; the one with the newer
                // time is expected to win, and site.pdf is ignored because the title doesn't name
                // it.
                WriteRevuCache(processId,
                    ("plan.pdf", @"C:\Drawings\", new DateTime(2025, 1, 1)),
                    ("plan.pdf", @"C:\Old\", new DateTime(2024, 1, 1)),
                    ("site.pdf", @"C:\Site\", new DateTime(2025, 1, 1)));

                // The title starts with an asterisk and ends with the application's suffix; the
                // test expects both to be removed, leaving plan.pdf.
                var document = Register(typeof(Plugins.BluebeamRevu.PluginRegistrator))
                    .GetDocument(Program.Describe(RevuExe, "*plan.pdf - Bluebeam Revu x64", processId));

                Assert.Equal("plan.pdf", document.DocumentName);
                // The full path is the stored folder followed by the name; the folder already ends
                // in a backslash.
                Assert.Equal(@"C:\Drawings\plan.pdf", document.FullPath);
            }
            finally
            {
                Directory.Delete(RevuCacheFolder(processId), true);
            }
        }

        [Fact]
        public void RevuAnswersNothingWithoutItsTitleProcessOrReadableCache()
        {
            // The second id gets a 3-byte cache file that cannot be parsed; a third id used below
            // has no cache folder at all.
            const int processId = 917002, unreadable = 917003;
            try
            {
                WriteRevuCache(processId, ("plan.pdf", @"C:\Drawings\", new DateTime(2025, 1, 1)));
                Directory.CreateDirectory(RevuCacheFolder(unreadable));
                File.WriteAllBytes(Path.Combine(RevuCacheFolder(unreadable), "FileModel.bin"), new byte[] { 1, 2, 3 });
                var retriever = Register(typeof(Plugins.BluebeamRevu.PluginRegistrator));

                // The accepted executable with a title lacking the application's suffix yields
                // null.
                Assert.Null(retriever.GetDocument(Program.Describe(RevuExe, "plan.pdf - Editor", processId)));
                // The right title from a different executable yields null.
                Assert.Null(retriever.GetDocument(Program.Describe(@"C:\Tools\Editor.exe", "plan.pdf - Bluebeam Revu x64", processId)));
                // An unreadable cache yields null rather than an exception, and so does a missing
                // folder on the next line.
                Assert.Null(retriever.GetDocument(Program.Describe(RevuExe, "plan.pdf - Bluebeam Revu x64", unreadable)));
                Assert.Null(retriever.GetDocument(Program.Describe(RevuExe, "plan.pdf - Bluebeam Revu x64", 917004)));
            }
            finally
            {
                Directory.Delete(RevuCacheFolder(processId), true);
                Directory.Delete(RevuCacheFolder(unreadable), true);
            }
        }

        [Theory]
        [InlineData(typeof(Plugins.AutoCAD.PluginRegistrator), @"C:\Program Files\Autodesk\AutoCAD 2024\acad.exe", @"C:\Program Files\Autodesk\AutoCAD 2024\acadlt.exe")]
        [InlineData(typeof(Plugins.AutoDeskInventor.PluginRegistrator), @"C:\Program Files\Autodesk\Inventor 2024\Bin\Inventor.exe", @"C:\Program Files\Autodesk\AutoCAD 2024\acad.exe")]
        [InlineData(typeof(Plugins.Visio.PluginRegistrator), @"C:\Program Files\Microsoft Office\root\Office16\VISIO.EXE", @"C:\Program Files\Autodesk\Inventor 2024\Bin\Inventor.exe")]
        public void ComRetrieverReadsTheActiveDocumentOnlyForItsOwnProcess(Type pluginType, string ownExecutable, string otherExecutable)
        {
            var retriever = Register(pluginType);

            // An executable from another plugin is rejected with null, without touching COM.
            Assert.Null(retriever.GetDocument(Program.Describe(otherExecutable, "Drawing1", 1)));
            // no COM here: reading the active document of the accepted process fails as it does with the application not running
            Assert.ThrowsAny<Exception>(() => retriever.GetDocument(Program.Describe(ownExecutable, "Drawing1", 1)));
        }
    }
}
