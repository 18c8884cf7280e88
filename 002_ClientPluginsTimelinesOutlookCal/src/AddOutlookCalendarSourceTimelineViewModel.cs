/*
 * Drives a wizard page where the user picks Outlook calendar folders and sets a title, an update
 * interval in seconds and whether categories are used, then builds or updates an Outlook calendar
 * timeline from those choices. When the view loads it lists every calendar folder the importer
 * returns. When a timeline is being edited, it pre-checks that timeline's folders and copies its
 * settings. Moving forward normalizes the interval, then CreateTimeline builds the timeline, reads
 * today's events as a check and adds or updates it in the wizard state. A failed attempt shows the
 * connection status, and Error holds any caught exception.
 */
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;
        /// <summary>
        /// Whole seconds kept as bound text, so it can hold unparsable input until the page is
        /// validated.
        /// </summary>
        private string updateInterval;
        private string title;
        private List<OutlookCalendarModelItem> outlookCalendars;
        private bool connectionStatusVisible;
        private Exception error;
        private bool useCategories;

        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval != value)
                {
                    updateInterval = value;
                    OnPropertyChanged(nameof(UpdateInterval));
                }
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => outlookCalendars;
            set
            {
                if (outlookCalendars != value)
                {
                    outlookCalendars = value;
                    OnPropertyChanged(nameof(OutlookCalendars));
                }
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible != value)
                {
                    connectionStatusVisible = value;
                    OnPropertyChanged(nameof(ConnectionStatusVisible));
                }
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error != value)
                {
                    error = value;
                    OnPropertyChanged(nameof(Error));
                }
            }
        }

        /// <summary>
        /// Computed from OutlookCalendars, so OnViewLoaded raises its change itself after replacing
        /// the list; with one folder it is false.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

        public bool UseCategories
        {
            get => useCategories;
            set
            {
                if (useCategories != value)
                {
                    useCategories = value;
                    OnPropertyChanged(nameof(UseCategories));
                }
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
            Name = Translation.Current["AddOutlookCalendarSourceTimeline"];
            Title = Translation.Current["AddOutlookCalendarSourceTimeline"];

            UpdateInterval = "60";
            HelpTopic = Finkit.ManicTime.Common.WebTopics.HelpAddOutlookTimeline;

            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var allOutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders().Select(folder => new OutlookCalendarModelItem { OutlookCalendarFolder = folder }).ToList();

            OutlookCalendars = allOutlookCalendars;

            // A lone folder is checked for the user, while with several folders none are checked
            // unless an edited timeline already stores them.
            if (OutlookCalendars.Count == 1)
            {
                OutlookCalendars[0].IsChecked = true;
            }

            if (State.EditedTimeline != null)
            {
                // Checks each listed folder whose Id matches a calendar stored on the edited
                // timeline; stored calendars that Outlook no longer returns just have no row.
                EnumerableHelper.Each(OutlookCalendars.Where(CalendarIsAvailable), Check);

                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["AddOutlookCalendarSourceTimeline"] : State.EditedTimeline.DisplayName;
                // TotalSeconds is turned back into text, so a 90 second interval shows as "90".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            OnPropertyChanged(nameof(MultipleCalendars));

            void Check(OutlookCalendarModelItem it) => it.IsChecked = true;
        }

        /// <summary>
        /// The check runs on a pool thread but immediately blocks on the UI dispatcher, because the
        /// work sets bound properties that raise change notifications.
        /// </summary>
        public override Task<bool> CanMoveToNextPage() => Task.Run(CanMoveToNextPageInternal);

        /// <summary>
        /// Keeps a stored calendar's color when editing; new timelines and calendars newly added to
        /// an edited one get the fixed default RGB value.
        /// </summary>
        private int GetColorAsInt(string outlookCalendarId)
        {
            if (State.EditedTimeline == null)
            {
                return ColorHelper.RgbValuesToColor(0x9c, 0x1a, 0xda);
            }

            // SingleOrDefault throws if two stored calendars share an Id, and that exception ends
            // up in CreateTimeline's catch and in Error.
            var calendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(c => c.OutlookCalendarId == outlookCalendarId);

            if (calendar == null)
            {
                return ColorHelper.RgbValuesToColor(0x9c, 0x1a, 0xda);
            }

            return calendar.Color;
        }

        private bool CreateTimeline()
        {
            try
            {
                var selectedOutlookCalendars = OutlookCalendars.Where(c => c.IsChecked).Select(GetOutlookCalendar).ToList();

                // Returning false here leaves Error unchanged, so the caller shows the connection
                // status without a new exception.
                if (selectedOutlookCalendars.Count == 0)
                {
                    return false;
                }

                OutlookCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    // New timelines are created by the factory under the importer's type name,
                    // which is also recorded as the source type.
                    timeline = (OutlookCalendarTimeline)timelineFactory.Create(nameof(OutlookCalendarImporter), nameof(OutlookCalendarImporter));
                    timeline.SourceTypeName = nameof(OutlookCalendarImporter);
                }
                else
                {
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["OutlookCalendar"];
                // Empty text falls back to 60 seconds; CanMoveToNextPageUnsafe has already
                // replaced unparsable text, so "abc" becomes "60" and then 60 seconds.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));

                timeline.OutlookCalendars = selectedOutlookCalendars;
                timeline.UseCategories = UseCategories;
                timeline.SourceAddress = "";

                // Reads events from today's date up to tomorrow's date using the day-start shift;
                // any exception here skips adding or updating the timeline and is stored in Error.
                OutlookCalendarImporter.GetEvents(selectedOutlookCalendars, UseCategories, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), Clock.Now().Date, Clock.Now().AddDays(1).Date,
                    globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan());

                // Chooses add or update by whether the page was opened for an existing timeline,
                // matching the branch that produced the timeline above.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }
            }
            catch (Exception ex)
            {
                Error = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// This is the wizard's final page, so there is no following model.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;

        /// <summary>
        /// Only called when EditedTimeline is set, since it casts it and reads its stored
        /// calendars.
        /// </summary>
        private bool CalendarIsAvailable(OutlookCalendarModelItem outlookCalendarModelItem) => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(x => x.OutlookCalendarId == outlookCalendarModelItem.OutlookCalendarFolder.Id);

        private bool CanMoveToNextPageInternal() => Application.Current.Dispatcher.Invoke(CanMoveToNextPageUnsafe);

        private bool CanMoveToNextPageUnsafe()
        {
            // Text that is not a whole number, such as "1.5", is reset to "60" and the bound field
            // shows the corrected value.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            {
                UpdateInterval = "60";
            }

            if (CreateTimeline())
            {
                return true;
            }

            // Any failed attempt, whether no calendar was checked or an exception was caught,
            // reveals the connection status and keeps the wizard on this page.
            ConnectionStatusVisible = true;
            return false;
        }

        private OutlookCalendar GetOutlookCalendar(OutlookCalendarModelItem outlookCalendarModelItem)
        {
            // Turns a checked folder into the calendar entry stored on the timeline, carrying its
            // name, Id and color.
            return new OutlookCalendar { Name = outlookCalendarModelItem.OutlookCalendarFolder.Name, OutlookCalendarId = outlookCalendarModelItem.OutlookCalendarFolder.Id, Color = GetColorAsInt(outlookCalendarModelItem.OutlookCalendarFolder.Id) };
        }
    }
}
