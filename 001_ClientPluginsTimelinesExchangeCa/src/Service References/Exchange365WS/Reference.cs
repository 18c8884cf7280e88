//------------------------------------------------------------------------------
// Client of the Exchange Web Services FindItem operation (service reference Exchange365WS), with
// only the members that the calendar services use.
//------------------------------------------------------------------------------
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    /// <summary>
    /// XML namespaces of EWS: messages for requests and responses, types for shared data; each
    /// contract below names one of them.
    /// </summary>
    internal static class EwsNamespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    /// <summary>
    /// ConfigurationName is the key WCF would look for in a config file; the client below is built
    /// with an explicit binding and address instead.
    /// </summary>
    [ServiceContract(Namespace = EwsNamespaces.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// ReplyAction "*" accepts a reply with any action. XmlSerializerFormat makes WCF use
        /// XmlSerializer, so the Xml attributes below decide the wire shape, and SupportFaults has
        /// fault details read with it too.
        /// </summary>
        [OperationContract(Action = EwsNamespaces.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        /// <summary>
        /// The only constructor, so each caller supplies binding and address;
        /// Office365CalendarService passes a BasicHttpBinding with transport security.
        /// </summary>
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request)
        {
            // Blocks until the reply arrives; headers added through an OperationContextScope on
            // this thread go out with the request.
            return Channel.FindItem(request);
        }
    }

    /// <summary>
    /// With IsWrapped false the body holds the FindItem element directly, and each MessageHeader
    /// field becomes its own SOAP header in the types namespace.
    /// </summary>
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
        [XmlElement(Namespace = EwsNamespaces.Messages)]
        public FindItemType FindItem;

        public FindItemRequest(ExchangeImpersonationType ExchangeImpersonation, MailboxCultureType MailboxCulture, RequestServerVersion RequestServerVersion, TimeZoneContextType TimeZoneContext, DateTimePrecisionType DateTimePrecision, ManagementRoleType ManagementRole, FindItemType FindItem)
        {
            this.ExchangeImpersonation = ExchangeImpersonation;
            this.MailboxCulture = MailboxCulture;
            this.RequestServerVersion = RequestServerVersion;
            this.TimeZoneContext = TimeZoneContext;
            this.DateTimePrecision = DateTimePrecision;
            this.ManagementRole = ManagementRole;
            this.FindItem = FindItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// A member cannot share its class's name, hence FindItemResponse1; Name and ElementName
        /// map it back to the FindItemResponse element.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages, Order = 0)]
        [XmlElement(ElementName = "FindItemResponse", Namespace = EwsNamespaces.Messages)]
        public FindItemResponseType FindItemResponse1;
    }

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

    /// <summary>
    /// XmlSerializer writes and reads enum members by name, so the member names here and below are
    /// the XML text.
    /// </summary>
    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemType
    {
        [XmlElement(Order = 0)]
        public ItemResponseShapeType ItemShape;

        /// <summary>
        /// Declared as object, but only a CalendarViewType can be written, as a CalendarView
        /// element; any other type makes serialization throw.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType), Order = 1)]
        public object Item;

        /// <summary>
        /// Written inside a ParentFolderIds element; each entry must be a
        /// DistinguishedFolderIdType, written as DistinguishedFolderId in the types namespace.
        /// </summary>
        [XmlArray(Order = 2)]
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = EwsNamespaces.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds;

        /// <summary>
        /// Has no Specified partner, so it is always written; left unset it is Shallow, the first
        /// member.
        /// </summary>
        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemResponseShapeType
    {
        /// <summary>
        /// Left unset, the shape is IdOnly, the first member.
        /// </summary>
        public DefaultShapeNamesType BaseShape;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarViewType
    {
        /// <summary>
        /// Written only when MaxEntriesReturnedSpecified is true; XmlIgnore keeps that flag itself
        /// off the wire.
        /// </summary>
        [XmlAttribute]
        public int MaxEntriesReturned;

        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified;

        /// <summary>
        /// Both dates are always written as xs:dateTime attributes; the DateTime Kind decides
        /// whether a Z, an offset or nothing follows the time.
        /// </summary>
        [XmlAttribute]
        public DateTime StartDate;

        [XmlAttribute]
        public DateTime EndDate;
    }

    /// <summary>
    /// XmlInclude lets the serializer write and read the subclass where this base type is declared.
    /// </summary>
    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = EwsNamespaces.Types)]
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
    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// Lowercase because the member name is the attribute text, giving Id="calendar".
        /// </summary>
        calendar
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only FindItemResponseMessage elements are read into the array; XmlSerializer skips
        /// elements it has no mapping for.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ResponseMessageType
    {
        public string MessageText;

        /// <summary>
        /// A response code other than these three names makes deserialization throw.
        /// </summary>
        public ResponseCodeType ResponseCode;

        [XmlAttribute]
        public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ResponseCodeType
    {
        NoError,
        ErrorInvalidRequest,
        ErrorCalendarEndDateIsEarlierThanStartDate
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// Filled only from an Items element, as an ArrayOfRealItemsType; stays null when the
        /// response has none.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem elements are read, each as a CalendarItemType; other item kinds are
        /// skipped.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items;
    }

    [XmlInclude(typeof(CalendarItemType))]
    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemType
    {
        public string Subject;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarItemType : ItemType
    {
        /// <summary>
        /// StartSpecified becomes true only when a Start element was read; otherwise Start stays
        /// DateTime.MinValue.
        /// </summary>
        public DateTime Start;

        [XmlIgnore]
        public bool StartSpecified;

        /// <summary>
        /// Same rule for End and EndSpecified.
        /// </summary>
        public DateTime End;

        [XmlIgnore]
        public bool EndSpecified;
    }
}
