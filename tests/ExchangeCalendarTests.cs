/*
 * Runs the calendar code against an ExchangeOnlineServer that the constructor starts on a fixed
 * local port from a data file of users, refresh tokens and calendar items in two mailboxes.
 * Environment variables point the service URL and the sign-in URL at that server, and the
 * certificate callback accepts every certificate in the process so HTTPS to it succeeds. xUnit
 * creates a new instance for each test and disposes it afterwards, which stops the server and
 * deletes the file. Tests call GetCalendarItems directly, then drive the wizard page, which tests
 * its connection from its constructor on another thread and shares credentials through the host's
 * service dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Host;
using Office365;
using Xunit;

namespace Tests
{
    public class ExchangeCalendarTests : IDisposable
    {
        /// <summary>
        /// Fixed port: xUnit runs the tests of one class one after another, so each new server can
        /// bind the port after the previous one has been disposed.
        /// </summary>
        private const int Port = 44380;
        /// <summary>
        /// UTC midnight of the day most items fall on, used as the start of the queried range.
        /// </summary>
        private static readonly DateTime Today = new DateTime(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc);
        private readonly string dataFile = Path.GetTempFileName();
        private readonly ExchangeOnlineServer server;

        public ExchangeCalendarTests()
        {
            // Each line is a user with password, a refresh token with its user, or an item with
            // owner, UTC start and end, and subject.
            File.WriteAllLines(dataFile, new[]
            {
                "user alice@example.com secret",
                "refresh-token alice-refresh alice@example.com",
                "item alice@example.com 2026-12-14T13:00:00Z 2026-12-14T14:00:00Z Design review",
                "item alice@example.com 2026-12-13T23:30:00Z 2026-12-14T00:30:00Z Night shift",
                "item alice@example.com 2026-12-15T09:00:00Z 2026-12-15T10:00:00Z Tomorrow",
                "item bob@example.com 2026-12-14T10:00:00Z 2026-12-14T11:00:00Z Another mailbox"
            });
            server = new ExchangeOnlineServer(dataFile, Port);
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", $"https://127.0.0.1:{Port}/ews/exchange.asmx");
            Environment.SetEnvironmentVariable("OFFICE365_SIGNIN_URL", $"https://127.0.0.1:{Port}/");
        }

        public void Dispose()
        {
            server.Dispose();
            File.Delete(dataFile);
        }

        [Fact]
        public void GetCalendarItems_AnswersTheItemsOfTheRange()
        {
            // The range is one day from midnight; the item crossing midnight from the day before
            // is included, while the next day's item and the other mailbox's item are left out, in
            // start order.
            var items = ExchangeCalendarService.GetCalendarItems("alice@example.com", "secret", Today, Today.AddDays(1)).ToArray();

            Assert.Equal(new[] { "Night shift", "Design review" }, items.Select(i => i.Subject));
            // Returned times are converted with ToUniversalTime before comparing with the UTC
            // data.
            Assert.Equal(Today.AddHours(13), items[1].Start.ToUniversalTime());
            Assert.Equal(Today.AddHours(14), items[1].End.ToUniversalTime());
        }

        [Fact]
        public void GetCalendarItems_FailsOnAWrongPasswordAndOnAnErrorResponse()
        {
            Assert.ThrowsAny<Exception>(() => ExchangeCalendarService.GetCalendarItems("alice@example.com", "wrong", Today, Today.AddDays(1)).ToArray());

            // A reversed range reaches the server, and its error response is raised as a plain
            // Exception whose message carries the response code and text.
            var error = Assert.Throws<Exception>(() => ExchangeCalendarService.GetCalendarItems("alice@example.com", "secret", Today.AddDays(1), Today).ToArray());
            Assert.Contains("ResponseCode: ErrorCalendarEndDateIsEarlierThanStartDate MessageText: EndDate is earlier than StartDate.", error.Message);
        }

        /// <summary>
        /// Creates the host services and the plugins of the calendar assembly, so the factory and
        /// the shared credentials object are registered.
        /// </summary>
        private static Dictionary<Type, object> HostServices()
        {
            var services = Program.Services(new ServiceRegistry(), new GlobalAppSettings(Path.GetTempPath(), new Dictionary<string, string>()));
            Program.CreatePlugins(typeof(ExchangeCalendarTimeline).Assembly, services);
            return services;
        }

        // The page tests the connection from its constructor, without waiting: wait for its answer.
        private static AddExchangeCalendarSourceTimelineViewModel TestedPage(Dictionary<Type, object> services, Action<AddExchangeCalendarSourceTimelineViewModel> start)
        {
            // Creating the page starts the connection test, so start only adds actions on top of
            // that.
            var page = (AddExchangeCalendarSourceTimelineViewModel)Program.Create(typeof(AddExchangeCalendarSourceTimelineViewModel), services);
            start(page);
            // Waits up to 20 seconds for either success or an error; the assertion fails on
            // timeout.
            Assert.True(SpinWait.SpinUntil(() => page.IsAuthSuccess || page.Error != null, 20000));
            return page;
        }

        [Fact]
        public void Page_LoadsTheEditedTimelinesCredentials_ThenTestsTheConnectionWithThem()
        {
            var services = HostServices();
            // The factory creates the timeline by type name and service name; the cast relies on
            // it returning an ExchangeCalendarTimeline.
            var timeline = (ExchangeCalendarTimeline)((ITimelineFactory)services[typeof(ITimelineFactory)]).Create(nameof(ExchangeCalendarTimeline), nameof(Office365CalendarService));
            timeline.UpdateInterval = TimeSpan.FromMinutes(2);
            timeline.TenantId = "example";
            // The access token is expired but the refresh token is known to the server, so a
            // successful test must have refreshed it.
            timeline.AccessToken = "expired";
            timeline.RefreshToken = "alice-refresh";
            var page = (AddExchangeCalendarSourceTimelineViewModel)Program.Create(typeof(AddExchangeCalendarSourceTimelineViewModel), services);
            page.State = new TimelineEditorWizardState { EditedTimeline = timeline };

            // Loading the view copies the edited timeline into the page and into the shared
            // Office365Credentials.
            page.OnViewLoaded(false);

            Assert.Equal("LC_ClientPlugins_Timelines_ExchangeCalendar_ADD_EXCHANGECALENDAR_TITLE", page.Title);
            // The two-minute interval is shown in seconds: 2 × 60 = 120.
            Assert.Equal("120", page.UpdateInterval);
            // A second page is created so its constructor tests the connection with the
            // credentials the first page loaded.
            var tested = TestedPage(services, p => { });
            Assert.True(tested.IsAuthSuccess, tested.Error?.ToString());
            // The shared credentials now hold a token other than "expired", showing the refresh
            // stored its result there.
            Assert.NotEqual("expired", ((Office365Credentials)services[typeof(Office365Credentials)]).AccessToken);
        }

        [Fact]
        public void TestConnection_FailsWithoutCredentials_AndWithAnUnknownRefreshToken()
        {
            var services = HostServices();
            // Fresh services hold no credentials, so running the command fails with a sign-in
            // message.
            var page = TestedPage(services, p => p.TestConnectionCommand.Execute(null));
            Assert.Contains("Sign in", page.Error.Message);
            Assert.True(page.ConnectionStatusVisible);

            var credentials = (Office365Credentials)services[typeof(Office365Credentials)];
            // Changing the shared credentials before creating the next page makes its constructor
            // test use them.
            credentials.TenantId = "example";
            credentials.RefreshToken = "unknown";
            page = TestedPage(services, p => { });
            // The server rejects the unknown refresh token, and its invalid_grant error reaches
            // the page.
            Assert.Contains("invalid_grant", page.Error.Message);
            Assert.True(page.ConnectionStatusVisible);
            Assert.False(page.IsAuthSuccess);
        }
    }
}
