// The EWS client proxy (service-reference code) that LegacyApi/ExchangeCalendarService calls: the FindItem operation
// with the types and members it uses, laid out as the EWS schema's messages and types (XmlSerializer, SOAP 1.1).
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS;

internal static class EwsNamespaces
{
    public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
}

[ServiceContract(Namespace = EwsNamespaces.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
public interface ExchangeServicePortType
{
    [OperationContract(Action = EwsNamespaces.Messages + "/FindItem", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    FindItemResponse FindItem(FindItemRequest request);
}

public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
    : ClientBase<ExchangeServicePortType>(binding, remoteAddress), ExchangeServicePortType
{
    public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
}

[MessageContract(IsWrapped = false)]
public class FindItemRequest
{
    [MessageHeader(Namespace = EwsNamespaces.Types)]
    public ExchangeImpersonationType ExchangeImpersonation;
    [MessageHeader(Namespace = EwsNamespaces.Types)]
    public MailboxCultureType MailboxCulture;
    [MessageHeader(Namespace = EwsNamespaces.Types)]
    public RequestServerVersion RequestServerVersion;
    [MessageHeader(Namespace = EwsNamespaces.Types)]
    public TimeZoneContextType TimeZoneContext;
    [MessageHeader(Namespace = EwsNamespaces.Types)]
    public DateTimePrecisionType DateTimePrecision;
    [MessageHeader(Namespace = EwsNamespaces.Types)]
    public ManagementRoleType ManagementRole;
    [MessageBodyMember(Namespace = EwsNamespaces.Messages, Order = 0)]
    public FindItemType FindItem;

    public FindItemRequest(ExchangeImpersonationType exchangeImpersonation, MailboxCultureType mailboxCulture, RequestServerVersion requestServerVersion,
        TimeZoneContextType timeZoneContext, DateTimePrecisionType dateTimePrecision, ManagementRoleType managementRole, FindItemType findItem)
    {
        ExchangeImpersonation = exchangeImpersonation;
        MailboxCulture = mailboxCulture;
        RequestServerVersion = requestServerVersion;
        TimeZoneContext = timeZoneContext;
        DateTimePrecision = dateTimePrecision;
        ManagementRole = managementRole;
        FindItem = findItem;
    }
}

// The optional headers that the caller leaves out (null): no members of theirs are used.
[XmlType(Namespace = EwsNamespaces.Types)]
public class ExchangeImpersonationType
{
}

[XmlType(Namespace = EwsNamespaces.Types)]
public class MailboxCultureType
{
}

[XmlType(AnonymousType = true, Namespace = EwsNamespaces.Types)]
public class RequestServerVersion
{
}

[XmlType(Namespace = EwsNamespaces.Types)]
public class TimeZoneContextType
{
}

[XmlType(Namespace = EwsNamespaces.Types)]
public class ManagementRoleType
{
}

[MessageContract(IsWrapped = false)]
public class FindItemResponse
{
    [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages, Order = 0)]
    public FindItemResponseType FindItemResponse1;
}

[XmlType(Namespace = EwsNamespaces.Messages)]
public class FindItemResponseType
{
    public ArrayOfResponseMessagesType ResponseMessages;
}

[XmlType(Namespace = EwsNamespaces.Messages)]
public class ArrayOfResponseMessagesType
{
    [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
    public ResponseMessageType[] Items;
}

[XmlType(Namespace = EwsNamespaces.Messages)]
[XmlInclude(typeof(FindItemResponseMessageType))]
public class ResponseMessageType
{
    public string MessageText;
    // The schema's ResponseCodeType, read as its text so that every code a server answers reads.
    public string ResponseCode;
    [XmlAttribute]
    public ResponseClassType ResponseClass;
}

[XmlType(Namespace = EwsNamespaces.Messages)]
public class FindItemResponseMessageType : ResponseMessageType
{
    public FindItemParentType RootFolder;
}

[XmlType(Namespace = EwsNamespaces.Types)]
public class FindItemParentType
{
    [XmlElement("Items", typeof(ArrayOfRealItemsType))]
    public object Item;
}

[XmlType(Namespace = EwsNamespaces.Types)]
public class ArrayOfRealItemsType
{
    [XmlElement("CalendarItem", typeof(CalendarItemType))]
    public ItemType[] Items;
}

[XmlType(Namespace = EwsNamespaces.Types)]
[XmlInclude(typeof(CalendarItemType))]
public class ItemType
{
    public ItemIdType ItemId;
    public string Subject;
    [XmlArrayItem("String", IsNullable = false)]
    public string[] Categories;
}

[XmlType(Namespace = EwsNamespaces.Types)]
public class CalendarItemType : ItemType
{
    public DateTime Start;
    public DateTime End;
    public bool IsAllDayEvent;
    public string Location;
}

[XmlType(Namespace = EwsNamespaces.Types)]
public class ItemIdType
{
    [XmlAttribute]
    public string Id;
}

[XmlType(Namespace = EwsNamespaces.Messages)]
public class FindItemType
{
    public ItemResponseShapeType ItemShape;
    [XmlElement("CalendarView", typeof(CalendarViewType))]
    public object Item;
    [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = EwsNamespaces.Types, IsNullable = false)]
    public BaseFolderIdType[] ParentFolderIds;
    [XmlAttribute]
    public ItemQueryTraversalType Traversal;
}

[XmlType(Namespace = EwsNamespaces.Types)]
public class CalendarViewType
{
    [XmlAttribute]
    public int MaxEntriesReturned;
    [XmlIgnore]
    public bool MaxEntriesReturnedSpecified;
    [XmlAttribute]
    public DateTime StartDate;
    [XmlAttribute]
    public DateTime EndDate;
}

[XmlType(Namespace = EwsNamespaces.Types)]
public class ItemResponseShapeType
{
    public DefaultShapeNamesType BaseShape;
}

[XmlType(Namespace = EwsNamespaces.Types)]
[XmlInclude(typeof(DistinguishedFolderIdType))]
public abstract class BaseFolderIdType
{
}

[XmlType(Namespace = EwsNamespaces.Types)]
public class DistinguishedFolderIdType : BaseFolderIdType
{
    [XmlAttribute]
    public DistinguishedFolderIdNameType Id;
}

[XmlType(Namespace = EwsNamespaces.Types)]
public enum ItemQueryTraversalType { Shallow }

[XmlType(Namespace = EwsNamespaces.Types)]
public enum DefaultShapeNamesType { AllProperties }

[XmlType(Namespace = EwsNamespaces.Types)]
public enum DistinguishedFolderIdNameType { calendar }

[XmlType(Namespace = EwsNamespaces.Types)]
public enum DateTimePrecisionType { Seconds }

// Every class a response message can have: the caller tells Success from the rest.
[XmlType(Namespace = EwsNamespaces.Types)]
public enum ResponseClassType { Success, Warning, Error }
