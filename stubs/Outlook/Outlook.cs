// Stand-in for the Outlook application's object model: only the members the calendar importer calls.
// Its stores, calendar folders and appointments are read from the data file that OUTLOOK_DATA_FILE
// names, whose lines are
//   store <name>
//   calendar <entry id> <name>                                   (in the store above)
//   appointment <start> <end> <categories or -> <subject>        (in the calendar above; categories comma-separated)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Outlook
{
    [ProgId("Outlook.Application")]
    public class Application
    {
        public NameSpace Session { get; } = new NameSpace(Environment.GetEnvironmentVariable("OUTLOOK_DATA_FILE"));
    }

    public class NameSpace
    {
        public NameSpace(string dataFile)
        {
            foreach (var line in File.ReadAllLines(dataFile))
            {
                var fields = line.Split(new[] { ' ' }, 5, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 2 && fields[0] == "store")
                    Stores.Add(new Store(new Folder { Name = fields[1] }));
                else if (fields.Length == 3 && fields[0] == "calendar")
                    Stores.Last().GetRootFolder().Folders.Add(new Folder { EntryID = fields[1], Name = fields[2], DefaultItemType = 1 });
                else if (fields.Length == 5 && fields[0] == "appointment")
                    Stores.Last().GetRootFolder().Folders.Last().Items.Add(new AppointmentItem
                    {
                        Start = DateTime.Parse(fields[1], CultureInfo.InvariantCulture),
                        End = DateTime.Parse(fields[2], CultureInfo.InvariantCulture),
                        Categories = fields[3] == "-" ? "" : fields[3],
                        Subject = fields[4]
                    });
            }
        }

        public List<Store> Stores { get; } = new List<Store>();

        public Folder GetFolderFromID(string entryId)
        {
            // Searches only folders directly under each store's root and throws
            // InvalidOperationException on an unknown ID, whereas Outlook finds a folder at any
            // depth and raises a COM error.
            return Stores.SelectMany(s => s.GetRootFolder().Folders).Single(f => f.EntryID == entryId);
        }
    }

    public class Store
    {
        private readonly Folder rootFolder;

        public Store(Folder rootFolder)
        {
            this.rootFolder = rootFolder;
        }

        public Folder GetRootFolder()
        {
            return rootFolder;
        }
    }

    public class Folder
    {
        public string EntryID { get; set; }
        public string Name { get; set; }
        public int DefaultItemType { get; set; }
        /// <summary>
        /// Zero-based lists, unlike Outlook's Folders and Items collections, which index from one.
        /// </summary>
        public List<Folder> Folders { get; } = new List<Folder>();
        public List<AppointmentItem> Items { get; } = new List<AppointmentItem>();
    }

    public class AppointmentItem
    {
        public string Subject { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Categories { get; set; }
    }
}
