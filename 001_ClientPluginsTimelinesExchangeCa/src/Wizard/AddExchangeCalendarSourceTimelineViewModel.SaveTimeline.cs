/*
 * Builds a new timeline or updates the edited one from the wizard's fields and the current tokens,
 * then adds or updates it in State only after a test read of calendar items succeeds; any
 * exception is kept in Error and gives false.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	public partial class AddExchangeCalendarSourceTimelineViewModel
	{
		private bool SaveTimeline()
		{
			try
			{
				ExchangeCalendarTimeline timeline;
				if (State.EditedTimeline == null)
				{
					timeline = (ExchangeCalendarTimeline)_timelineFactory.Create(nameof(ExchangeCalendarTimeline), nameof(Office365CalendarService));
				}
				else
				{
					timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
				}

				timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["LC_ClientPlugins_Timelines_ExchangeCalendar_ADD_EXCHANGECALENDAR_TITLE"];
				// The interval is whole seconds: "60" gives one minute, and text like "abc" throws
				// into the catch.
				timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
				timeline.Color = GetColor();
				timeline.TenantId = _credentials.TenantId;
				timeline.AccessToken = _credentials.AccessToken;
				timeline.RefreshToken = _credentials.RefreshToken;
				timeline.SourceAddress = "";

				// Reads today until tomorrow's midnight and drops the items; only a failure
				// matters, and it stops the save before State changes.
				_calendarService.GetCalendarItems(Clock.Now().Date, Clock.Now().AddDays(1).Date, null).GetAwaiter().GetResult().ToList();

				if (State.EditedTimeline == null)
				{
					State.AddTimeline(timeline);
				}
				else
				{
					State.UpdateTimeline(timeline);
				}
			}
			catch (Exception e)
			{
				Error = e;
				return false;
			}

			return true;
		}
	}
}
