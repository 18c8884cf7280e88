/*
 * Reads calendars from Outlook by late-bound COM and turns appointments into host activities.
 * GetAllCalendarFolders walks every store's folder tree and lists each folder whose default item
 * type is appointment. GetEvents reads the chosen calendars' items, keeps those overlapping the
 * shifted range, and puts each under a group named by its first category or by its calendar.
 * OutlookCalendarModelItem wraps a folder as a checkable list entry, and PluginRegistrator
 * registers the timeline type.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Outlook's olAppointmentItem value, compared with each folder's DefaultItemType.
        /// </summary>
        private const int OlAppointmentItem = 1;

        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            dynamic outlook = ReflectionDynamicWrapperExtension.GetActiveObject("Outlook.Application");
            var calendarFolders = new List<OutlookCalendarFolder>();
            foreach (var store in outlook.Session.Stores)
            {
                AddCalendarFolders(store.GetRootFolder(), calendarFolders);
            }
            return calendarFolders;
        }

        /// <summary>
        /// Depth first, each folder before its subfolders, e.g. Calendar then Calendar/Holidays.
        /// </summary>
        private static void AddCalendarFolders(dynamic folder, List<OutlookCalendarFolder> calendarFolders)
        {
            if (folder.DefaultItemType == OlAppointmentItem)
            {
                calendarFolders.Add(new OutlookCalendarFolder { Id = folder.EntryID, Name = folder.Name });
            }
            foreach (var subfolder in folder.Folders)
            {
                AddCalendarFolders(subfolder, calendarFolders);
            }
        }

        public static List<Activity> GetEvents(List<OutlookCalendar> calendars, bool useCategories, Func<Group> groupFactory, Func<Activity> activityFactory,
            DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            dynamic outlook = ReflectionDynamicWrapperExtension.GetActiveObject("Outlook.Application");
            // Both ends move by the day start shift: with 04:00, midnight to midnight becomes
            // 04:00 to 04:00 the next day.
            from += dayStartShift;
            to += dayStartShift;
            // Groups are keyed by name across all calendars, so calendars giving the same name
            // share one Group, colored by the first calendar that made it.
            var groups = new Dictionary<string, Group>();
            var activities = new List<Activity>();
            foreach (var calendar in calendars)
            {
                foreach (var appointment in outlook.Session.GetFolderFromID(calendar.OutlookCalendarId).Items)
                {
                    DateTime start = appointment.Start;
                    DateTime end = appointment.End;
                    // Keeps appointments that overlap the range, with exclusive ends: 09:00–10:00
                    // is skipped for a range from 10:00, while 09:00–10:30 is kept whole, not
                    // clipped.
                    if (start >= to || end <= from)
                    {
                        continue;
                    }

                    string categories = appointment.Categories;
                    // Only the first category counts, trimmed: "Travel, Review" gives "Travel";
                    // empty categories, or useCategories false, give the calendar name.
                    var groupName = useCategories && !string.IsNullOrEmpty(categories) ? categories.Split(',')[0].Trim() : calendar.Name;
                    if (!groups.TryGetValue(groupName, out var group))
                    {
                        group = groupFactory();
                        group.DisplayName = groupName;
                        group.Color = calendar.Color;
                        groups[groupName] = group;
                    }

                    var activity = activityFactory();
                    activity.DisplayName = appointment.Subject;
                    activity.StartTime = start;
                    activity.EndTime = end;
                    activity.Group = group;
                    activities.Add(activity);
                }
            }
            return activities;
        }
    }

    public class OutlookCalendarFolder
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class OutlookCalendar
    {
        public string Name { get; set; }
        public string OutlookCalendarId { get; set; }
        public int Color { get; set; }
    }

    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars { get; set; }
        public bool UseCategories { get; set; }
    }

    public class OutlookCalendarModelItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool isChecked;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public OutlookCalendarFolder OutlookCalendarFolder { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // Setting an equal value raises no PropertyChanged.
                if (isChecked != value)
                {
                    isChecked = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }
        }
    }

    [Plugin]
    public class PluginRegistrator
    {
        public PluginRegistrator(IServiceRegistry serviceRegistry)
        {
            // Registered under the name OutlookCalendarImporter, not the timeline class name.
            serviceRegistry.RegisterInstance(new TimelineType(nameof(OutlookCalendarImporter), typeof(OutlookCalendarTimeline)));
        }
    }
}
