// Stand-in for the generated Exchange Web Services client (Exchange365WS): a real WCF client over
// System.ServiceModel.Http with only the FindItem operation and the types that the calendar
// part's legacy path uses, serialized as EWS's SOAP messages.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    internal static class Ns
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [ServiceContract(Namespace = Ns.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
    public interface ExchangeServicePortType
    {
        [OperationContract(Action = Ns.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    /// <summary>
    /// Sends to EXCHANGE_EWS_URL instead of the given address when that variable is set: over plain
    /// HTTP, with the same Basic user name and password.
    /// </summary>
    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
            : base(EwsUrl == null ? binding : PlainHttpBasicBinding(), EwsUrl == null ? remoteAddress : new EndpointAddress(EwsUrl))
        {
        }

        private static string EwsUrl => Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL");

        private static Binding PlainHttpBasicBinding()
        {
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly);
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            return binding;
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>The FindItem request with its DateTimePrecision header; the other headers the legacy path passes are null and not sent.</summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = Ns.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageBodyMember(Namespace = Ns.Messages, Order = 0)]
        public FindItemType FindItem;

        /// <summary>
        /// The first four arguments and timeZoneContext are dropped whatever their values, whereas
        /// the generated EWS request sends each of them that is set as its own SOAP header.
        /// </summary>
        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture, object requestServerVersion,
            DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Ns.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum DateTimePrecisionType
    {
        /// <summary>
        /// Only Seconds is defined; the EWS schema's other precision, Milliseconds, cannot be asked
        /// for through this stub.
        /// </summary>
        Seconds,
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemType
    {
        [XmlElement(Namespace = Ns.Messages)]
        public ItemResponseShapeType ItemShape;

        [XmlElement("CalendarView", typeof(CalendarViewType), Namespace = Ns.Messages)]
        public object Item;

        [XmlArray(Namespace = Ns.Messages)]
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.Types)]
        public BaseFolderIdType[] ParentFolderIds;

        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ItemResponseShapeType
    {
        [XmlElement(Namespace = Ns.Types)]
        public DefaultShapeNamesType BaseShape;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum DefaultShapeNamesType
    {
        /// <summary>
        /// Only AllProperties is defined, where the EWS schema also has IdOnly and Default; the
        /// value goes over the wire by name, so requests that use AllProperties come out the same.
        /// </summary>
        AllProperties,
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
    }

    [XmlType(Namespace = Ns.Types)]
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

    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum DistinguishedFolderIdNameType
    {
        calendar,
    }

    [XmlInclude(typeof(FindItemResponseType))]
    [XmlType(Namespace = Ns.Messages)]
    public class BaseResponseMessageType
    {
        [XmlElement(Namespace = Ns.Messages)]
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemResponseType : BaseResponseMessageType
    {
    }

    [XmlType(Namespace = Ns.Messages)]
    public class ArrayOfResponseMessagesType
    {
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType), Namespace = Ns.Messages)]
        public ResponseMessageType[] Items;
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = Ns.Messages)]
    public class ResponseMessageType
    {
        [XmlElement(Namespace = Ns.Messages)]
        public string MessageText;

        [XmlElement(Namespace = Ns.Messages)]
        public string ResponseCode;

        [XmlAttribute]
        public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error,
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        [XmlElement(Namespace = Ns.Messages)]
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = Ns.Types)]
    public class FindItemParentType
    {
        [XmlElement("Items", Namespace = Ns.Types)]
        public ArrayOfRealItemsType Item;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ArrayOfRealItemsType
    {
        [XmlElement("CalendarItem", typeof(CalendarItemType), Namespace = Ns.Types)]
        public ItemType[] Items;
    }

    [XmlInclude(typeof(CalendarItemType))]
    [XmlType(Namespace = Ns.Types)]
    public class ItemType
    {
        [XmlElement(Namespace = Ns.Types)]
        public ItemIdType ItemId;

        [XmlElement(Namespace = Ns.Types)]
        public string Subject;

        [XmlArray(Namespace = Ns.Types)]
        [XmlArrayItem("String", Namespace = Ns.Types)]
        public string[] Categories;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = Ns.Types)]
    public class CalendarItemType : ItemType
    {
        /// <summary>
        /// Unlike the generated CalendarItemType, Start, End and IsAllDayEvent have no Specified
        /// flags, so an item without one of them reads as DateTime.MinValue or false rather than as
        /// unset.
        /// </summary>
        [XmlElement(Namespace = Ns.Types)]
        public DateTime Start;

        [XmlElement(Namespace = Ns.Types)]
        public DateTime End;

        [XmlElement(Namespace = Ns.Types)]
        public bool IsAllDayEvent;

        [XmlElement(Namespace = Ns.Types)]
        public string Location;
    }
}
