/*
 * Fetches calendar items from an Exchange Web Services endpoint over SOAP with HTTP basic
 * authentication. The public method builds the binding and client from an address taken from the
 * environment, wraps the date range in a calendar view, and passes both to the private overload.
 * That overload sends one FindItem request against the calendar folder and unpacks the first
 * response message. A failed response becomes an exception, and a response with no items becomes
 * an empty sequence.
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
        /// <summary>The environment variable that sets the EWS address.</summary>
        public const string EndpointSetting = "EXCHANGE_EWS_URL";

        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            // When the variable is unset, a fixed hosted address is used; a malformed value makes
            // the Uri constructor throw.
            var endpoint = new Uri(Environment.GetEnvironmentVariable(EndpointSetting) ?? "https://pod51004.outlook.com/EWS/Exchange.asmx");
            var binding = new BasicHttpBinding();
            // Https uses transport security; any other scheme sends only the credentials at the
            // HTTP level.
            binding.Security.Mode = endpoint.Scheme == Uri.UriSchemeHttps ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.TransportCredentialOnly;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            var address = new EndpointAddress(endpoint);

            var service = new ExchangeServicePortTypeClient(binding, address);
            service.ClientCredentials.UserName.UserName = username;
            service.ClientCredentials.UserName.Password = password;
            
            // The Specified flag is needed for the serializer to emit the 2048 cap at all.
            var view = new CalendarViewType
            {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = 2048,
                MaxEntriesReturnedSpecified = true
            };
            
            return GetCalendarItems(service, view);
        }

        private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient exchangeService, CalendarViewType calendarViewType)
        {
            var findItemType = new FindItemType
            {
                ParentFolderIds = new DistinguishedFolderIdType[] { new DistinguishedFolderIdType() },
                ItemShape = new ItemResponseShapeType
                {
                    BaseShape = DefaultShapeNamesType.AllProperties
                },
                Traversal = ItemQueryTraversalType.Shallow,
                Item = calendarViewType,
            };

            ((DistinguishedFolderIdType)findItemType.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;

            var response = exchangeService.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null,
                findItemType));

            // Only the first message is checked, since the request names a single folder.
            if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
                throw new Exception($"{response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode}: {response.FindItemResponse1.ResponseMessages.Items[0].MessageText}");


            var calendarFolder = (ArrayOfRealItemsType)((FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
            // Items is null when nothing matched, so an empty array is returned instead.
            return calendarFolder.Items == null ? Array.Empty<CalendarItemType>() : calendarFolder.Items.Cast<CalendarItemType>();
        }
    }
}
