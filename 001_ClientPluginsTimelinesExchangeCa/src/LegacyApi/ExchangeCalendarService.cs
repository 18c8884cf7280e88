/*
 * Fetches calendar items from Exchange Web Services over SOAP for a date range. The public
 * overload builds an HTTPS binding that sends basic credentials, creates the generated service
 * client and a calendar view. It then hands both to the internal overload. That overload builds a
 * shallow FindItem request on the calendar folder, sends it, closes the client, checks the first
 * response message and turns its items into calendar items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
	public class ExchangeCalendarService
	{
		/// <summary>
		/// Expression-bodied, so the environment variable is read again on every access; when it is
		/// unset, the built-in default endpoint is used.
		/// </summary>
		internal static Uri ServiceAddress => new Uri(Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL") ?? "https://outlook.office365.com/ews/exchange.asmx");

		public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
		{
			Uri hostUri = ServiceAddress;
			BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
			// Transport mode means HTTPS, with the username and password sent as HTTP basic
			// credentials rather than inside the SOAP message.
			basicHttpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
			basicHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
			EndpointAddress address = new EndpointAddress(hostUri);
			// @formatter:off
			var serviceClient = new ExchangeServicePortTypeClient(basicHttpBinding, address);

			serviceClient.ClientCredentials.UserName.UserName = username;
			serviceClient.ClientCredentials.UserName.Password = password;			  
			// At most 100 entries come back; MaxEntriesReturned is only sent when its Specified
			// flag is true, following the serializer's Specified-flag pattern.
			var calendarView = new CalendarViewType
			{
				StartDate = from,
				EndDate = to,
				MaxEntriesReturned = 100,
				MaxEntriesReturnedSpecified = true,
			};
			// @formatter:on
			
			return GetCalendarItems(serviceClient, calendarView);
		}

		internal static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient serviceClient, CalendarViewType calendarViewType)
		{
			// @formatter:off
			var findItemRequest = new FindItemType
			{
				ParentFolderIds = new BaseFolderIdType[]
				{
					new DistinguishedFolderIdType()
				},
				Traversal = ItemQueryTraversalType.Shallow,
				ItemShape = new ItemResponseShapeType
				{
					BaseShape = DefaultShapeNamesType.AllProperties
				},
				Item = calendarViewType
			};

			((DistinguishedFolderIdType)findItemRequest.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;			
			FindItemResponse response;
			// On success the client is closed normally. On any failure it is aborted, because
			// closing a faulted channel can throw again, and the original exception is rethrown
			// unchanged.
			try
			{
				response = serviceClient.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItemRequest));
				serviceClient.Close();
			}
			catch
			{
				serviceClient.Abort();
				throw;
			}
			// @formatter:on

			if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
			{
				// Only the first response message is checked; any non-success class becomes a
				// plain Exception carrying the server's code and text.
				throw new Exception(
					$"Failed to get CalendarItems. ResponseCode: {response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode} " +
					$"MessageText: {response.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
			}

			var calendar = (FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0];
			var arrayOfRealItemsType = (ArrayOfRealItemsType)calendar.RootFolder.Item;

			// A range with no items gives a null array, so an empty array is returned instead of
			// null; Cast is lazy, so a non-calendar item only throws once the result is
			// enumerated.
			return arrayOfRealItemsType.Items == null ? new CalendarItemType[0] : arrayOfRealItemsType.Items.Cast<CalendarItemType>();
		}
	}
}
