/*
 * Fetches calendar entries between two dates from an Exchange Web Services endpoint over SOAP. The
 * one static method builds an HTTPS binding with basic authentication and sends a single FindItem
 * request against the calendar folder. It then closes or aborts the channel and unpacks the first
 * response message into calendar items. The endpoint address is read from an environment variable
 * on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public const string EwsUrlVariable = "EXCHANGE_EWS_URL";

        public static IEnumerable<Exchange365WS.CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            // The environment variable takes precedence; when it is unset, a built-in default
            // endpoint is used.
            var url = Environment.GetEnvironmentVariable(EwsUrlVariable) ?? "https://mail.oblatix.com/EWS/Exchange.asmx";
            var httpbinding = new BasicHttpBinding();
            // Transport mode relies on HTTPS for security, so the basic credentials set below
            // travel inside TLS.
            httpbinding.Security.Mode = BasicHttpSecurityMode.Transport;
            httpbinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            var ea = new EndpointAddress(new Uri(url));
            var client = new Exchange365WS.ExchangeServicePortTypeClient(httpbinding, ea);

            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;
            // A calendar view expands recurring meetings into single occurrences between from and
            // to, and the server returns at most 500 of them.
            var calendarView = new Exchange365WS.CalendarViewType {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = 500,
                MaxEntriesReturnedSpecified = true,
            };

            Exchange365WS.FindItemType request;
            Exchange365WS.ItemResponseShapeType iros;

            request = new Exchange365WS.FindItemType();
            request.Traversal = Exchange365WS.ItemQueryTraversalType.Shallow;
            iros = new Exchange365WS.ItemResponseShapeType() { BaseShape = Exchange365WS.DefaultShapeNamesType.AllProperties };
            request.ItemShape = iros;
            request.Item = calendarView;
            // One distinguished folder id selects the default calendar of the authenticated
            // mailbox.
            request.ParentFolderIds = new Exchange365WS.DistinguishedFolderIdType[] { new Exchange365WS.DistinguishedFolderIdType() };
            ((Exchange365WS.DistinguishedFolderIdType)request.ParentFolderIds[0]).Id = Exchange365WS.DistinguishedFolderIdNameType.calendar;
            Exchange365WS.FindItemResponse res;
            try
            {
                res = client.FindItem(new Exchange365WS.FindItemRequest(null, null, null, null, Exchange365WS.DateTimePrecisionType.Seconds, null, request));
            }
            finally
            {
                // A faulted channel cannot be closed cleanly, so it is aborted instead; this runs
                // whether FindItem returned or threw.
                if (client.State == CommunicationState.Faulted)
                    client.Abort();
                else
                    client.Close();
            }
            // Only the first response message is checked because the request named a single
            // folder.
            if (res.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != Exchange365WS.ResponseClassType.Success)
                throw new Exception(string.Format("FindItem Query Failed: code: {0}, text: {1}", res.FindItemResponse1.ResponseMessages.Items[0].ResponseCode, res.FindItemResponse1.ResponseMessages.Items[0].MessageText));
            
            var arr = (Exchange365WS.ArrayOfRealItemsType)((Exchange365WS.FindItemResponseMessageType)res.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

            // When the range holds no entries, Items is null, and an empty array is returned
            // instead.
            if (arr.Items == null)
                return new Exchange365WS.CalendarItemType[]{};
            // Cast is lazy, so a non-calendar item would throw only when the result is enumerated.
            return arr.Items.Cast<Exchange365WS.CalendarItemType>();
        }
    }
}
