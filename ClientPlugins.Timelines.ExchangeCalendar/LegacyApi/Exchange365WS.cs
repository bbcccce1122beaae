/*
 * Defines a WCF client for one EWS operation, FindItem, with XmlSerializer-mapped types for its
 * request and reply. A caller builds a FindItemRequest, whose fields become SOAP headers plus a
 * FindItemType body, and calls FindItem on ExchangeServicePortTypeClient, which passes it through
 * the ClientBase channel. The reply is read along a fixed chain: FindItemResponse,
 * FindItemResponseType, ResponseMessages, each FindItemResponseMessageType, its RootFolder, an
 * ArrayOfRealItemsType and finally the CalendarItemType entries. Every type is tied to one of the
 * two namespaces in Ews, and element, attribute and enum member names are written and read exactly
 * as spelled, so they must match the EWS schema.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// The EWS proxy: the FindItem operation and the parts of its SOAP messages that
// ExchangeCalendarService sends and reads.
namespace Exchange365WS
{
    /// <summary>
    /// The two EWS schema namespaces; every header and data type below names one of them, and an
    /// element in the wrong one is not matched.
    /// </summary>
    internal static class Ews
    {
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    }

    [ServiceContract(Namespace = Ews.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// ReplyAction "*" accepts a reply with any action, and XmlSerializerFormat makes WCF use
        /// the XmlSerializer mappings below, for faults too.
        /// </summary>
        [OperationContract(Action = Ews.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// Unwrapped, so each header field becomes its own SOAP header and the FindItem member is the
    /// body's direct child element.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = Ews.Types)] public ExchangeImpersonationType ExchangeImpersonation;
        [MessageHeader(Namespace = Ews.Types)] public MailboxCultureType MailboxCulture;
        [MessageHeader(Namespace = Ews.Types)] public RequestServerVersion RequestServerVersion;
        [MessageHeader(Namespace = Ews.Types)] public TimeZoneContextType TimeZoneContext;
        [MessageHeader(Namespace = Ews.Types)] public DateTimePrecisionType DateTimePrecision;
        [MessageHeader(Namespace = Ews.Types)] public ManagementRoleType ManagementRole;
        [MessageBodyMember(Namespace = Ews.Messages, Order = 0)] public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        public FindItemRequest(ExchangeImpersonationType exchangeImpersonation, MailboxCultureType mailboxCulture,
            RequestServerVersion requestServerVersion, TimeZoneContextType timeZoneContext, DateTimePrecisionType dateTimePrecision,
            ManagementRoleType managementRole, FindItemType findItem)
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

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// Name maps the FindItemResponse body element onto this field, which in C# cannot share
        /// its enclosing class's name.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Ews.Messages, Order = 0)] public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = Ews.Types)]
    public class ExchangeImpersonationType
    {
        public string PrincipalName;
    }

    [XmlType(Namespace = Ews.Types)]
    public class MailboxCultureType
    {
        /// <summary>
        /// XmlText makes the culture string the header element's text content rather than a child
        /// element.
        /// </summary>
        [XmlText] public string Value;
    }

    [XmlType(Namespace = Ews.Types)]
    public class RequestServerVersion
    {
        [XmlAttribute] public string Version;
    }

    [XmlType(Namespace = Ews.Types)]
    public class TimeZoneContextType
    {
        public string TimeZoneDefinition;
    }

    [XmlType(Namespace = Ews.Types)]
    public class ManagementRoleType
    {
        public string[] UserRoles;
    }

    [XmlType(Namespace = Ews.Types)]
    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds
    }

    [XmlType(Namespace = Ews.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape;
        /// <summary>
        /// Only a CalendarViewType may be placed here; the serializer writes it as the CalendarView
        /// element and rejects any other type.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType))] public object Item;
        /// <summary>
        /// Entries are typed as the abstract base, but only DistinguishedFolderIdType is mapped,
        /// written as DistinguishedFolderId items inside ParentFolderIds in the types namespace.
        /// </summary>
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ews.Types)] public BaseFolderIdType[] ParentFolderIds;
        /// <summary>
        /// Always written as an attribute; an unset value is Shallow, the enum's zero.
        /// </summary>
        [XmlAttribute] public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = Ews.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
    }

    [XmlType(Namespace = Ews.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    [XmlType(Namespace = Ews.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    [XmlType(Namespace = Ews.Types)]
    public class CalendarViewType
    {
        [XmlAttribute] public int MaxEntriesReturned;
        /// <summary>
        /// XmlSerializer writes MaxEntriesReturned only while this is true, so the limit is sent
        /// only when both fields are set.
        /// </summary>
        [XmlIgnore] public bool MaxEntriesReturnedSpecified;
        /// <summary>
        /// Written in xs:dateTime form: a Utc DateTime gets a Z suffix, a Local one its offset and
        /// an Unspecified one no offset.
        /// </summary>
        [XmlAttribute] public DateTime StartDate;
        [XmlAttribute] public DateTime EndDate;
    }

    [XmlType(Namespace = Ews.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = Ews.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute] public DistinguishedFolderIdNameType Id;
    }

    [XmlType(Namespace = Ews.Types)]
    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// Lower-case member names, because the serializer writes the name itself as the Id
        /// attribute's text.
        /// </summary>
        calendar,
        inbox
    }

    [XmlType(Namespace = Ews.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = Ews.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only FindItemResponseMessage elements are read into this array, each as a
        /// FindItemResponseMessageType.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))] public ResponseMessageType[] Items;
    }

    [XmlType(Namespace = Ews.Messages)]
    public class ResponseMessageType
    {
        public string MessageText;
        public string ResponseCode;
        /// <summary>
        /// When the attribute is absent the field keeps its default, Success.
        /// </summary>
        [XmlAttribute] public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = Ews.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    [XmlType(Namespace = Ews.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = Ews.Types)]
    public class FindItemParentType
    {
        [XmlElement("Items", typeof(ArrayOfRealItemsType))] public object Item;
    }

    [XmlType(Namespace = Ews.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem elements are read, so every entry behind the ItemType array type is a
        /// CalendarItemType.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))] public ItemType[] Items;
    }

    [XmlType(Namespace = Ews.Types)]
    public class ItemIdType
    {
        [XmlAttribute] public string Id;
    }

    [XmlType(Namespace = Ews.Types)]
    public class ItemType
    {
        public ItemIdType ItemId;
        public string Subject;
        /// <summary>
        /// Read from a Categories element whose children are String elements.
        /// </summary>
        [XmlArrayItem("String")] public string[] Categories;
    }

    [XmlType(Namespace = Ews.Types)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start;
        public DateTime End;
        public bool IsAllDayEvent;
        public string Location;
    }
}
