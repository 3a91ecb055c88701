// The EWS client proxy (service-reference code) that LegacyApi/ExchangeCalendarService calls: the types and
// members it uses. The legacy Exchange branch gives them their EWS message layout.
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Exchange365WS;

[ServiceContract]
public interface ExchangeServicePortType
{
    [OperationContract]
    FindItemResponse FindItem(FindItemRequest request);
}

public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
    : ClientBase<ExchangeServicePortType>(binding, remoteAddress), ExchangeServicePortType
{
    public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
}

public class FindItemRequest(object exchangeImpersonation, object mailboxCulture, object requestVersion, object timeZoneContext,
    DateTimePrecisionType dateTimePrecision, object managementRole, FindItemType findItem)
{
    public object ExchangeImpersonation = exchangeImpersonation;
    public object MailboxCulture = mailboxCulture;
    public object RequestVersion = requestVersion;
    public object TimeZoneContext = timeZoneContext;
    public DateTimePrecisionType DateTimePrecision = dateTimePrecision;
    public object ManagementRole = managementRole;
    public FindItemType FindItem = findItem;
}

public class FindItemResponse
{
    public FindItemResponseType FindItemResponse1;
}

public class FindItemResponseType
{
    public ArrayOfResponseMessagesType ResponseMessages;
}

public class ArrayOfResponseMessagesType
{
    public ResponseMessageType[] Items;
}

public class ResponseMessageType
{
    public ResponseClassType ResponseClass;
    public ResponseCodeType ResponseCode;
    public string MessageText;
}

public class FindItemResponseMessageType : ResponseMessageType
{
    public FindItemParentType RootFolder;
}

public class FindItemParentType
{
    public object Item;
}

public class ArrayOfRealItemsType
{
    public ItemType[] Items;
}

public class ItemType
{
    public ItemIdType ItemId;
    public string Subject;
    public string[] Categories;
}

public class CalendarItemType : ItemType
{
    public DateTime Start;
    public DateTime End;
    public bool IsAllDayEvent;
    public string Location;
}

public class ItemIdType
{
    public string Id;
}

public class FindItemType
{
    public ItemQueryTraversalType Traversal;
    public ItemResponseShapeType ItemShape;
    public object Item;
    public BaseFolderIdType[] ParentFolderIds;
}

public class CalendarViewType
{
    public DateTime StartDate;
    public DateTime EndDate;
    public int MaxEntriesReturned;
    public bool MaxEntriesReturnedSpecified;
}

public class ItemResponseShapeType
{
    public DefaultShapeNamesType BaseShape;
}

public class BaseFolderIdType
{
}

public class DistinguishedFolderIdType : BaseFolderIdType
{
    public DistinguishedFolderIdNameType Id;
}

public enum ItemQueryTraversalType { Shallow }

public enum DefaultShapeNamesType { AllProperties }

public enum DistinguishedFolderIdNameType { calendar }

public enum DateTimePrecisionType { Seconds }

public enum ResponseClassType { Success }

public enum ResponseCodeType { NoError }
