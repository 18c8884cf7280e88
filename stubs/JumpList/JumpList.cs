// Replacement for the JumpList library that part 006 calls: reads a Windows
// *.automaticDestinations-ms jump-list file (a compound file) with OpenMcdf and parses its DestList
// stream: the header, then one entry per recent item in the Windows 7 (version 1) or the
// Windows 10 (version 3 and later) layout. Only the path and last-modified time of each entry are kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        private const int HeaderSize = 32;
        private const int LastModifiedOffset = 100;
        private const int Windows7PathLengthOffset = 112;
        private const int Windows10PathLengthOffset = 128;
        private const int Windows10EntryTrailerSize = 4;

        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            byte[] destList;
            using (var root = RootStorage.OpenRead(path))
            using (var stream = root.OpenStream("DestList"))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                destList = memory.ToArray();
            }

            var fileName = Path.GetFileName(path);
            return new AutomaticDestination
            {
                SourceFile = path,
                AppId = new AppIdInfo { AppId = fileName.Substring(0, fileName.IndexOf(".automaticDestinations-ms", StringComparison.OrdinalIgnoreCase)) },
                DestListEntries = ReadEntries(destList)
            };
        }

        private static List<DestListEntry> ReadEntries(byte[] destList)
        {
            var version = BitConverter.ToInt32(destList, 0);
            var count = BitConverter.ToInt32(destList, 4);
            var pathLengthOffset = version >= 3 ? Windows10PathLengthOffset : Windows7PathLengthOffset;
            var trailerSize = version >= 3 ? Windows10EntryTrailerSize : 0;

            var entries = new List<DestListEntry>(count);
            var offset = HeaderSize;
            for (var i = 0; i < count; i++)
            {
                var pathLength = BitConverter.ToUInt16(destList, offset + pathLengthOffset) * 2;
                entries.Add(new DestListEntry
                {
                    LastModified = DateTimeOffset.FromFileTime(BitConverter.ToInt64(destList, offset + LastModifiedOffset)),
                    Path = Encoding.Unicode.GetString(destList, offset + pathLengthOffset + 2, pathLength)
                });
                offset += pathLengthOffset + 2 + pathLength + trailerSize;
            }
            return entries;
        }
    }

    public class AutomaticDestination
    {
        public string SourceFile { get; set; }
        public AppIdInfo AppId { get; set; }
        public List<DestListEntry> DestListEntries { get; set; }
    }

    public class AppIdInfo
    {
        public string AppId { get; set; }
    }

    public class DestListEntry
    {
        public string Path { get; set; }
        public DateTimeOffset LastModified { get; set; }
    }
}
