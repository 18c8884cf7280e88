/*
 * Tests the calendar wizard page and the importer against a text data file that the
 * OUTLOOK_DATA_FILE environment variable names. Each test writes lines for stores, calendars and
 * appointments into a fresh temp file, which Dispose deletes. LoadPage creates the host services
 * and the plugins of the importer assembly, builds the page, gives it a wizard state with the
 * edited timeline the caller builds from the factory, and loads the view. The second test calls
 * GetEvents directly with a time shift and checks both grouping modes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Host;
using Xunit;

namespace Tests
{
    public class OutlookCalendarTests : IDisposable
    {
        // The host loads the Outlook stand-in with the other assemblies of bin/; here its type loads it.
        private static readonly Assembly OutlookStandIn = typeof(Outlook.Application).Assembly;
        /// <summary>
        /// A new temp file per test; xUnit creates one instance for each test.
        /// </summary>
        private readonly string dataFile = Path.GetTempFileName();

        public OutlookCalendarTests()
        {
            Environment.SetEnvironmentVariable("OUTLOOK_DATA_FILE", dataFile);
        }

        public void Dispose()
        {
            File.Delete(dataFile);
        }

        /// <summary>
        /// The caller gets the timeline factory so it can build the edited timeline, or return null
        /// for a new one.
        /// </summary>
        private static AddOutlookCalendarSourceTimelineViewModel LoadPage(Func<ITimelineFactory, Timeline> editedTimeline)
        {
            var services = Program.Services(new ServiceRegistry(), new GlobalAppSettings(Path.GetTempPath(), new Dictionary<string, string>()));
            Program.CreatePlugins(typeof(OutlookCalendarImporter).Assembly, services);
            var page = (AddOutlookCalendarSourceTimelineViewModel)Program.Create(typeof(AddOutlookCalendarSourceTimelineViewModel), services);
            page.State = new TimelineEditorWizardState { EditedTimeline = editedTimeline((ITimelineFactory)services[typeof(ITimelineFactory)]) };
            page.OnViewLoaded(false);
            return page;
        }

        [Fact]
        public void OnViewLoaded_ListsTheCalendars_CheckingTheOnlyOneOrThoseOfTheEditedTimeline()
        {
            File.WriteAllLines(dataFile, new[] { "store Mailbox", "calendar cal-1 Calendar" });
            var page = LoadPage(factory => null);
            // With a single calendar and no edited timeline, that calendar is checked by default.
            Assert.True(page.OutlookCalendars.Single().IsChecked);

            // Two stores with one calendar each; the edited timeline names cal-2, so only that
            // calendar should be checked.
            File.WriteAllLines(dataFile, new[] { "store Mailbox", "calendar cal-1 Calendar", "store Archive", "calendar cal-2 Projects" });
            page = LoadPage(factory =>
            {
                var timeline = (OutlookCalendarTimeline)factory.Create(nameof(OutlookCalendarImporter), nameof(OutlookCalendarImporter));
                timeline.DisplayName = "Work";
                timeline.UpdateInterval = TimeSpan.FromMinutes(2);
                timeline.OutlookCalendars = new List<OutlookCalendar> { new OutlookCalendar { OutlookCalendarId = "cal-2" } };
                return timeline;
            });
            Assert.Equal(new[] { "Calendar", "Projects" }, page.OutlookCalendars.Select(c => c.OutlookCalendarFolder.Name));
            // Checking follows the calendar ids of the edited timeline, not the list position.
            Assert.Equal(new[] { false, true }, page.OutlookCalendars.Select(c => c.IsChecked));
            Assert.Equal("Work", page.Title);
            // Two minutes shown in seconds: 2 × 60 = 120.
            Assert.Equal("120", page.UpdateInterval);
            Assert.False(page.UseCategories);

            // Finishing the wizard with an empty interval saves the 60-second default.
            page.UpdateInterval = "";
            // The private method is called through reflection; it returns true and writes the
            // timeline into the wizard state.
            Assert.True((bool)typeof(AddOutlookCalendarSourceTimelineViewModel).GetMethod("CanMoveToNextPageUnsafe", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, null));
            Assert.Equal(TimeSpan.FromSeconds(60), page.State.Timelines.Single().UpdateInterval);
        }

        [Fact]
        public void GetEvents_AnswersTheAppointmentsOfTheShiftedRange_GroupedByCategoryOrCalendar()
        {
            // Appointment lines hold start, end, a comma list of categories or "-" for none, then
            // the subject; "Meetings,Team Standup" has categories "Meetings,Team" and subject
            // "Standup".
            File.WriteAllLines(dataFile, new[]
            {
                "store Mailbox",
                "calendar cal-1 Work",
                "appointment 2026-12-14T09:00 2026-12-14T10:00 Meetings,Team Standup",
                "appointment 2026-12-14T03:00 2026-12-14T03:30 - Before the day starts",
                "appointment 2026-12-15T03:00 2026-12-15T03:30 - Late release",
                "calendar cal-3 Other",
                "appointment 2026-12-14T12:00 2026-12-14T13:00 - Not asked",
                "store Archive",
                "calendar cal-2 Personal",
                "appointment 2026-12-14T12:00 2026-12-14T13:00 - Lunch"
            });
            // Only cal-1 and cal-2 are requested, so the appointment in cal-3 is never read.
            var calendars = new List<OutlookCalendar>
            {
                new OutlookCalendar { OutlookCalendarId = "cal-1", Name = "Work", Color = 1 },
                new OutlookCalendar { OutlookCalendarId = "cal-2", Name = "Personal", Color = 2 }
            };
            var day = new DateTime(2026, 12, 14);

            // The four-hour shift moves the range to 04:00 through 04:00 the next day: the 03:00
            // appointment that day is left out and the 03:00 one the next day is included.
            var byCategory = OutlookCalendarImporter.GetEvents(calendars, true, () => new Group(), () => new Activity(), day, day.AddDays(1), TimeSpan.FromHours(4));
            Assert.Equal(new[] { "Standup", "Late release", "Lunch" }, byCategory.Select(a => a.DisplayName));
            // With categories on, an appointment goes to a group named after its first category,
            // otherwise to its calendar's name; colours come from the calendar.
            Assert.Equal(new[] { "Meetings", "Work", "Personal" }, byCategory.Select(a => a.Group.DisplayName));
            Assert.Equal(new[] { 1, 1, 2 }, byCategory.Select(a => a.Group.Color));
            // The shift moves only the range; the activity keeps its 09:00 start.
            Assert.Equal(day.AddHours(9), byCategory[0].StartTime);

            var byCalendar = OutlookCalendarImporter.GetEvents(calendars, false, () => new Group(), () => new Activity(), day, day.AddDays(1), TimeSpan.FromHours(4));
            // With categories off, every appointment is grouped by its calendar's name.
            Assert.Equal(new[] { "Work", "Work", "Personal" }, byCalendar.Select(a => a.Group.DisplayName));
        }
    }
}
