/*
 * Tests the retriever that matches a window title to a recent file listed in the shell's automatic
 * jump-list files, and the registration step that moves an old settings file. WriteJumpList builds
 * a compound file holding a DestList stream and saves it in the user's real AutomaticDestinations
 * folder, so each test deletes its files in a finally block. Register creates the plugins of the
 * tested assembly in a fresh ServiceRegistry with the given settings and returns the retriever.
 * The first test changes the setting on the same settings object between calls, so the retriever
 * is expected to honour its current value on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Finkit.ManicTime.Shared.AppSettings;
using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace Tests
{
    public class CustomTitleTests
    {
        /// <summary>
        /// Settings key that switches jump-list lookup on ("true") or off ("false").
        /// </summary>
        private const string AutomaticDestList = "ParcsChangeApplicationTitlePlugin.AutomaticDestList";
        /// <summary>
        /// Shared per-user file that registration moves the old settings into; the migration test
        /// deletes it before and after so earlier runs don't affect the result.
        /// </summary>
        private static readonly string Store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Plugins.CustomTitle", "CustomTitle.settings");
        private static readonly string RecentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");

        /// <summary>
        /// Single throws unless the created plugins register exactly one IDocumentRetreiver.
        /// </summary>
        private static IDocumentRetreiver Register(GlobalAppSettings settings)
        {
            var registry = new ServiceRegistry();
            Program.CreatePlugins(typeof(PluginRegistrator).Assembly, Program.Services(registry, settings));
            return registry.Instances.OfType<IDocumentRetreiver>().Single();
        }

        /// <summary>
        /// The layout is a 32-byte header (version, entry count, 24 zero bytes), then one record
        /// per entry: a zeroed fixed block, the path length in UTF-16 characters, the path bytes,
        /// and for versions other than 1 a trailing 4-byte zero.
        /// </summary>
        private static string WriteJumpList(int version, params (string Path, DateTime LastModified)[] entries)
        {
            // Version 1 records have a 112-byte fixed block and later versions a 128-byte one, so
            // the path length field sits at that offset.
            var pathLengthOffset = version == 1 ? 112 : 128;
            var memory = new MemoryStream();
            var writer = new BinaryWriter(memory);
            writer.Write(version);
            writer.Write(entries.Length);
            writer.Write(new byte[24]);
            foreach (var entry in entries)
            {
                var fixedPart = new byte[pathLengthOffset];
                // The last-modified time goes into bytes 100 to 107 of the fixed block as a UTC
                // FILETIME; the rest stays zero.
                BitConverter.GetBytes(entry.LastModified.ToFileTimeUtc()).CopyTo(fixedPart, 100);
                writer.Write(fixedPart);
                // Length in characters, not bytes: "/docs/report.docx" writes 17, followed by 34
                // bytes of text.
                writer.Write((ushort)entry.Path.Length);
                writer.Write(Encoding.Unicode.GetBytes(entry.Path));
                if (version != 1)
                    writer.Write(0);
            }

            Directory.CreateDirectory(RecentFolder);
            // A random name keeps the test from overwriting a real jump list, and the extension is
            // what marks the file as an automatic list.
            var file = Path.Combine(RecentFolder, Guid.NewGuid().ToString("N") + ".automaticDestinations-ms");
            using (var root = RootStorage.Create(file))
            using (var stream = root.CreateStream("DestList"))
                stream.Write(memory.ToArray(), 0, (int)memory.Length);
            return file;
        }

        [Fact]
        public void AnswersTheRecentFileThatTheWindowTitleNames_OnlyWhileTheSettingIsOn()
        {
            // The report entry is a day older than the plan entry, so a correct answer shows the
            // match follows the title and not recency.
            var windows10List = WriteJumpList(3, ("/docs/report.docx", DateTime.UtcNow.AddDays(-1)), ("/docs/plan.xlsx", DateTime.UtcNow));
            // The title "notes - Notepad" has no extension, yet the test expects "/old/notes.txt"
            // from this version-1 list.
            var windows7List = WriteJumpList(1, ("/old/notes.txt", DateTime.UtcNow));
            try
            {
                var settings = new GlobalAppSettings(Path.GetTempPath(), new Dictionary<string, string> { [AutomaticDestList] = "false" });
                var retriever = Register(settings);
                var report = new ApplicationInfo { ExecutableName = "editor.exe", ProcessId = 1, WindowHandle = new IntPtr(1), WindowTitle = "report.docx - Editor" };
                var notes = new ApplicationInfo { ExecutableName = "notepad.exe", ProcessId = 2, WindowHandle = new IntPtr(2), WindowTitle = "notes - Notepad" };

                // With the setting off, no document is returned even though a jump list names the
                // file.
                Assert.Null(retriever.GetDocument(report));

                settings.Set(AutomaticDestList, "true");
                Assert.Equal("/docs/report.docx", retriever.GetDocument(report)?.FullPath);
                Assert.Equal("/old/notes.txt", retriever.GetDocument(notes)?.FullPath);

                settings.Set(AutomaticDestList, "false");
                Assert.Null(retriever.GetDocument(report));
            }
            finally
            {
                // The lists live in the user's real Recent folder, so they are removed even when
                // an assertion fails.
                File.Delete(windows10List);
                File.Delete(windows7List);
            }
        }

        [Fact]
        public void Registering_MovesTheOldSettingsFileIntoTheStore()
        {
            // A unique data folder per run stands for the application's data directory, where the
            // old settings file is looked for.
            var dataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var oldSettings = Path.Combine(dataFolder, "CustomTitle.settings");
            var settings = new GlobalAppSettings(dataFolder, new Dictionary<string, string>());
            Directory.CreateDirectory(dataFolder);
            try
            {
                File.Delete(Store);
                File.WriteAllText(oldSettings, "old");
                // With no store present, registration is expected to move the old file: it
                // disappears and its text becomes the store.
                Register(settings);
                Assert.False(File.Exists(oldSettings));
                Assert.Equal("old", File.ReadAllText(Store));

                // Second round: the store already holds "old", so the new old file is removed but
                // the store keeps its text.
                File.WriteAllText(oldSettings, " ");
                Register(settings);
                Assert.False(File.Exists(oldSettings));
                Assert.Equal("old", File.ReadAllText(Store));

                // Third round: with the store gone, registration is expected to produce a store
                // containing the whitespace text from the previous round.
                File.Delete(Store);
                Register(settings);
                Assert.Equal(" ", File.ReadAllText(Store));
            }
            finally
            {
                File.Delete(Store);
                Directory.Delete(dataFolder, true);
            }
        }
    }
}
