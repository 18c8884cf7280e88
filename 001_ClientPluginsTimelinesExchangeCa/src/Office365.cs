/*
 * Keeps the Exchange calendar timeline's settings, the plug-in's Office 365 tenant and tokens, a
 * refresh of those tokens against the sign-in service, and a read of calendar items through
 * Exchange Web Services. Office365Authentication and Office365CalendarService each keep the
 * credentials object they are given. When both get the same object, a refresh that stores a new
 * access token is used by the next calendar read. PluginRegistrator makes the timeline type known
 * to the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	/// <summary>
	/// The tokens are stored with each timeline so SetGlobalCredentialsFromTimelineOptions can load
	/// them back into the shared credentials.
	/// </summary>
	public class ExchangeCalendarTimeline : Timeline
	{
		public int Color { get; set; }
		public string TenantId { get; set; }
		public string AccessToken { get; set; }
		public string RefreshToken { get; set; }
	}

	// The plug-in's one set of Office 365 credentials: the signed-in tenant and its tokens.
	public class Office365Credentials
	{
		public string TenantId { get; set; }
		public string AccessToken { get; set; }
		public string RefreshToken { get; set; }

		/// <summary>
		/// All three values are copied as they are, nulls included, replacing what was there.
		/// </summary>
		public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
		{
			TenantId = timeline.TenantId;
			AccessToken = timeline.AccessToken;
			RefreshToken = timeline.RefreshToken;
		}
	}

	public class Office365Authentication
	{
		private readonly Office365Credentials _credentials;

		public Office365Authentication(Office365Credentials credentials)
		{
			_credentials = credentials;
		}

		// The sign-in address comes from OFFICE365_SIGNIN_URL; the online one is the default.
		public async Task RefreshTokenSilentlyAsync()
		{
			// Fails before any network call; an empty refresh token would still be sent.
			if (_credentials.RefreshToken == null)
			{
				throw new InvalidOperationException("Sign in to Office 365 first: there is no token to refresh.");
			}

			// new Uri(base, relative) appends the tenant path only when the base ends in a slash,
			// e.g. tenant t1 gives .../t1/oauth2/v2.0/token; a base without the slash loses its
			// last segment.
			var signInAddress = new Uri(Environment.GetEnvironmentVariable("OFFICE365_SIGNIN_URL") ?? "https://login.microsoftonline.com/");
			using (var client = new HttpClient(new WebRequestHandler()))
			{
				var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = _credentials.RefreshToken });
				var response = await client.PostAsync(new Uri(signInAddress, _credentials.TenantId + "/oauth2/v2.0/token"), form).ConfigureAwait(false);
				// The body is parsed before the status check so a failure message can carry the
				// answer's error value.
				var answer = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
				if (!response.IsSuccessStatusCode)
				{
					throw new InvalidOperationException($"Office 365 sign-in failed: {answer["error"]}. Sign in again.");
				}

				_credentials.AccessToken = (string)answer["access_token"];
				// An answer without a new refresh token keeps the old one.
				_credentials.RefreshToken = answer.TryGetValue("refresh_token", out var refreshToken) ? (string)refreshToken : _credentials.RefreshToken;
			}
		}
	}

	public class Office365CalendarService
	{
		private readonly Office365Credentials _credentials;

		public Office365CalendarService(Office365Credentials credentials)
		{
			_credentials = credentials;
		}

		// The calendar items of the range, read with the access token; no limit when maxEntriesReturned is null.
		public Task<IEnumerable<CalendarItemType>> GetCalendarItems(DateTime from, DateTime to, int? maxEntriesReturned)
		{
			// Runs on one worker thread because OperationContextScope sets
			// OperationContext.Current for that thread, and the header must be in place when the
			// synchronous call is made.
			return Task.Run(() =>
			{
				var serviceClient = new ExchangeServicePortTypeClient(new BasicHttpBinding(BasicHttpSecurityMode.Transport), new EndpointAddress(ExchangeCalendarService.ServiceAddress));
				using (new OperationContextScope(serviceClient.InnerChannel))
				{
					var request = new HttpRequestMessageProperty();
					request.Headers[HttpRequestHeader.Authorization] = "Bearer " + _credentials.AccessToken;
					OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = request;
					// By the XmlSerializer Specified rule, null leaves MaxEntriesReturned out of
					// the request, meaning no limit; 50 sends 50.
					var calendarView = new CalendarViewType
					{
						StartDate = from,
						EndDate = to,
						MaxEntriesReturned = maxEntriesReturned ?? 0,
						MaxEntriesReturnedSpecified = maxEntriesReturned.HasValue,
					};
					// The result becomes a list before the scope is disposed, while the
					// Authorization header still applies.
					return (IEnumerable<CalendarItemType>)ExchangeCalendarService.GetCalendarItems(serviceClient, calendarView).ToList();
				}
			});
		}
	}

	[Plugin]
	public class PluginRegistrator
	{
		public PluginRegistrator(IServiceRegistry serviceRegistry)
		{
			serviceRegistry.RegisterInstance(new TimelineType(nameof(ExchangeCalendarTimeline), typeof(ExchangeCalendarTimeline)));
		}
	}
}
