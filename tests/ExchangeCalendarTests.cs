using System;
using System.IO;
using System.Linq;
using System.Net;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Office365;
using Xunit;

namespace Tests
{
    public class ExchangeCalendarTests : IDisposable
    {
        private const int Port = 44380;
        private static readonly DateTime Today = new DateTime(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc);
        private readonly string dataFile = Path.GetTempFileName();
        private readonly ExchangeOnlineServer server;

        public ExchangeCalendarTests()
        {
            File.WriteAllLines(dataFile, new[]
            {
                "user alice@example.com secret",
                "item alice@example.com 2026-12-14T13:00:00Z 2026-12-14T14:00:00Z Design review",
                "item alice@example.com 2026-12-13T23:30:00Z 2026-12-14T00:30:00Z Night shift",
                "item alice@example.com 2026-12-15T09:00:00Z 2026-12-15T10:00:00Z Tomorrow",
                "item bob@example.com 2026-12-14T10:00:00Z 2026-12-14T11:00:00Z Another mailbox"
            });
            server = new ExchangeOnlineServer(dataFile, Port);
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", $"https://127.0.0.1:{Port}/ews/exchange.asmx");
        }

        public void Dispose()
        {
            server.Dispose();
            File.Delete(dataFile);
        }

        [Fact]
        public void GetCalendarItems_AnswersTheItemsOfTheRange()
        {
            var items = ExchangeCalendarService.GetCalendarItems("alice@example.com", "secret", Today, Today.AddDays(1)).ToArray();

            Assert.Equal(new[] { "Night shift", "Design review" }, items.Select(i => i.Subject));
            Assert.Equal(Today.AddHours(13), items[1].Start.ToUniversalTime());
            Assert.Equal(Today.AddHours(14), items[1].End.ToUniversalTime());
        }

        [Fact]
        public void GetCalendarItems_FailsOnAWrongPasswordAndOnAnErrorResponse()
        {
            Assert.ThrowsAny<Exception>(() => ExchangeCalendarService.GetCalendarItems("alice@example.com", "wrong", Today, Today.AddDays(1)).ToArray());

            var error = Assert.Throws<Exception>(() => ExchangeCalendarService.GetCalendarItems("alice@example.com", "secret", Today.AddDays(1), Today).ToArray());
            Assert.Contains("ResponseCode: ErrorCalendarEndDateIsEarlierThanStartDate MessageText: EndDate is earlier than StartDate.", error.Message);
        }
    }
}
