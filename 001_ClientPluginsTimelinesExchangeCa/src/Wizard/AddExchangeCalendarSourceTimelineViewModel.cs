/*
 * Backs the wizard page that adds or edits a calendar timeline. Its bindable properties raise
 * change notifications only when the value actually changes. The constructor sets defaults and
 * starts a connection test when a tenant id is already known. OnViewLoaded copies the title,
 * interval and credentials from a timeline being edited. TestConnection refreshes the token
 * silently and fetches today's calendar items, recording success or the error. CanMoveToNextPage
 * repairs the interval text and saves the timeline, and this is always the last page.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory _timelineFactory;
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly Office365Authentication _authentication;
		private readonly Office365Credentials _credentials;
		private readonly Office365CalendarService _calendarService;
		private readonly IPE _ipe;
		private readonly GlobalAppSettings _globalAppSettings;
		private DelegateCommand _testConnectionCommand;
		/// <summary>
		/// Seconds between updates, kept as text for binding and only checked as an integer when
		/// leaving the page.
		/// </summary>
		private string _updateInterval;
		private string _title;
		private bool _connectionStatusVisible;
		private bool _isAuthSuccess;
		private Exception _error;

		public DelegateCommand TestConnectionCommand
		{
			get { return _testConnectionCommand; }
			set { _testConnectionCommand = value; }
		}

		public string UpdateInterval
		{
			get { return _updateInterval; }
			set
			{
				if (_updateInterval == value)
				{
					return;
				}
				_updateInterval = value;
				OnPropertyChanged("UpdateInterval");
			}
		}

		public string Title
		{
			get { return _title; }
			set
			{
				if (_title == value)
				{
					return;
				}
				_title = value;
				OnPropertyChanged("Title");
			}
		}

		public bool ConnectionStatusVisible
		{
			get { return _connectionStatusVisible; }
			set
			{
				if (_connectionStatusVisible == value)
				{
					return;
				}
				_connectionStatusVisible = value;
				OnPropertyChanged("ConnectionStatusVisible");
			}
		}

		public bool IsAuthSuccess
		{
			get { return _isAuthSuccess; }
			set
			{
				if (_isAuthSuccess == value)
				{
					return;
				}
				_isAuthSuccess = value;
				OnPropertyChanged("IsAuthSuccess");
			}
		}

		public Exception Error
		{
			get { return _error; }
			// Exceptions are compared by reference, so setting a different exception with the same
			// message still notifies.
			set
			{
				if (_error == value)
				{
					return;
				}
				_error = value;
				OnPropertyChanged("Error");
			}
		}

		public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings)
		{
			this._timelineFactory = timelineFactory;
			this._timelineEntityFactory = timelineEntityFactory;
			this._credentials = credentials;
			this._authentication = authentication;

			_calendarService = office365CalendarService;
			_ipe = ipe;
			_globalAppSettings = globalAppSettings;

			Name = Translation.Current["LC_ClientPlugins_Timelines_ExchangeCalendar_ADD_EXCHANGECALENDAR_TITLE"];
			Title = Translation.Current["LC_ClientPlugins_Timelines_ExchangeCalendar_ADD_EXCHANGECALENDAR_TITLE"];
			// 900 seconds gives a default update every 15 minutes.
			UpdateInterval = "900";
			HelpTopic = WebTopics.HelpAddExchangeTimeline;
			IsAuthSuccess = false;

			this.TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };

			// TestConnection is async void, so the constructor returns before the test finishes
			// and results arrive later through the bound properties.
			if (_credentials.TenantId != null)
			{
				TestConnection();
			}
		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);
			if (base.State.EditedTimeline != null)
			{
				this.Title = ((string.IsNullOrEmpty(base.State.EditedTimeline.DisplayName)) ? Translation.Current["LC_ClientPlugins_Timelines_ExchangeCalendar_ADD_EXCHANGECALENDAR_TITLE"] : base.State.EditedTimeline.DisplayName);
				// TotalSeconds is a double, so 15 minutes becomes "900"; a fractional value such
				// as "900.5" fails int.TryParse later and is reset to "900".
				this.UpdateInterval = base.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
				ExchangeCalendarTimeline exchangeCalendarTimeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;
				// Global credentials are only replaced when the edited timeline actually holds an
				// access token.
				if (exchangeCalendarTimeline.AccessToken != null)
				{
					_credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
				}
			}
		}

		private async void TestConnection()
		{
			Error = null;
			ConnectionStatusVisible = false;

			try
			{
				// ConfigureAwait(false) lets the rest of this method, including the property
				// setters below, run on a thread-pool thread rather than the UI thread.
				await _authentication.RefreshTokenSilentlyAsync().ConfigureAwait(false);

				// Today's date is used as both start and end, which is enough to prove the token
				// and endpoint work.
				await this._calendarService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date, null);

				IsAuthSuccess = true;
			}
			catch (Exception e)
			{
				Error = e;
				ConnectionStatusVisible = true;
				IsAuthSuccess = false;

				ApplicationLog.WriteError(e);
			}
		}

		public override async Task<bool> CanMoveToNextPage()
		{
			// The check is marshalled onto the UI thread with Dispatcher.Invoke, since it reads
			// and writes bound properties. Task.Run keeps the caller from blocking while it waits.
			return await Task.Run(() =>
			{
				return Application.Current.Dispatcher.Invoke(() =>
					{
						// Empty or non-integer text, for example "abc", is replaced with "900"
						// before saving.
						if (string.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out _))
						{
							this.UpdateInterval = "900";
						}

						if (SaveTimeline())
						{
							return true;
						}

						// A failed save reveals the connection status area so the user sees why
						// the wizard did not continue.
						ConnectionStatusVisible = true;

						return false;
					});
				});
		}

		private int GetColor()
		{
			// Edited timelines keep their own colour; new ones get the colour built from RGB 32,
			// 20, 0.
			return (base.State.EditedTimeline != null) ? ((ExchangeCalendarTimeline)base.State.EditedTimeline).Color : ColorHelper.RgbValuesToColor(32, 20, 0);
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			// Returning null together with IsLastPage being true ends the wizard on this page.
			return null;
		}

		public override bool IsLastPage => true;
	}
}
