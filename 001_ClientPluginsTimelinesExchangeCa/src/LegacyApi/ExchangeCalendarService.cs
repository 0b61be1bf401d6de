/*
 * Fetches the calendar entries in a date range from Exchange Web Services, signing in with a
 * username and password. GetCalendarItems builds an HTTPS SOAP client and a calendar view capped
 * at 500 entries, then passes both to ReadCalendarItems. That method sends one FindItem request
 * for the calendar folder and throws on a non-success reply. Otherwise it returns the found items
 * as calendar items, or an empty array.
 */
using Exchange365WS;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

public class ExchangeCalendarService
{
	public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
	{
		Uri remoteAddress = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
		BasicHttpBinding binding = new BasicHttpBinding();
		// Transport mode runs the channel over TLS, and Basic sends the credentials set below in
		// the HTTP header of each request.
		binding.Security.Mode = BasicHttpSecurityMode.Transport;
		binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
		EndpointAddress address = new EndpointAddress(remoteAddress);
		using ExchangeServicePortTypeClient client = new ExchangeServicePortTypeClient(binding, address);
		client.ClientCredentials.UserName.UserName = username;
		client.ClientCredentials.UserName.Password = password;
		// The 500 cap takes effect only because its Specified flag is true.
		CalendarViewType calendarViewType = new CalendarViewType
		{
			StartDate = from,
			EndDate = to,
			MaxEntriesReturned = 500,
			MaxEntriesReturnedSpecified = true
		};
		return ReadCalendarItems(client, calendarViewType);
	}

	private static IEnumerable<CalendarItemType> ReadCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType calendarView)
	{
		FindItemType findItem = new FindItemType();
		findItem.ParentFolderIds = new BaseFolderIdType[1] { new DistinguishedFolderIdType() };
		ItemResponseShapeType itemShape = new ItemResponseShapeType
		{
			BaseShape = DefaultShapeNamesType.AllProperties
		};
		findItem.Item = calendarView;
		((DistinguishedFolderIdType)findItem.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
		findItem.Traversal = ItemQueryTraversalType.Shallow;
		findItem.ItemShape = itemShape;
		FindItemResponse response = client.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItem));
		// The request names a single folder, so only the first response message is checked.
		if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
		{
			throw new Exception(string.Format("Error {0}: {1}", response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode, response.FindItemResponse1.ResponseMessages.Items[0].MessageText));
		}
		ArrayOfRealItemsType arrayOfRealItems = ((FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
		// Items is null when the range holds no entries.
		if (arrayOfRealItems.Items == null)
		{
			return new CalendarItemType[0];
		}
		// The items are already in memory, so enumerating after the client is disposed makes no
		// further call.
		return arrayOfRealItems.Items.Cast<CalendarItemType>();
	}
}
