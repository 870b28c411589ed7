/*
 * Numbers each transaction library function and keeps that function's name in the member's
 * Description attribute, so a code can be turned back into the name for display. Only Base has an
 * explicit value. Every later member takes the previous value plus one, so the codes run from
 * 60001 to 60046 in declaration order. The uint base matches ActivationErrorMajor and
 * TransactionError, while this range stays apart from their 50000 and 51000 blocks. The type is
 * internal, so it is visible only within its own assembly.
 */
using System.ComponentModel;

namespace BrimerelFisher.Licensing.FlexNet
{
	internal enum CompositeTransactionFunction : uint
	{		
		/// <summary>
		/// Base anchors the numbering. It is the only member without a Description, so it names no
		/// function.
		/// </summary>
		Base = 60000,
		/// <summary>
		/// Implicitly 60001. Inserting, removing or reordering any member below shifts the value of
		/// every member after it.
		/// </summary>
		[Description("flxActTransactionCreateRequest")]CreateRequest,
		[Description("flxActTransactionGetRequest")]GetRequest,
		[Description("flxActTransactionDeleteRequest")]DeleteRequest,
		[Description("flxActTranRequestSave")]RequestSave,
		[Description("flxActTransactionGetStoredRequestCount")]GetStoredRequestCount,
		[Description("flxActTransactionLoadStoredRequest")]LoadStoredRequest,
		[Description("flxActTransactionDeleteStoredRequest")]DeleteStoredRequest,
		[Description("flxActTranRequestGetXML")]RequestGetXML,
		[Description("flxActTransactionProcessResponse")]ProcessResponse,
		[Description("flxActTransactionGetResponse")]GetResponse,
		[Description("flxActTransactionGetResponseReport")]GetResponseReport,
		[Description("flxActTranRequestSetAttribute")]SetAttribute,
		[Description("flxActTranRequestGetAttribute")]GetAttribute,
		[Description("flxActTranRequestGetFLEXnetDictionary")]RequestGetFlexNetDictionary,
		[Description("flxActTranRequestGetVendorDictionary")]RequestGetVendorDictionary,
		[Description("flxActTranRequestAddAction")]RequestAddAction,
		[Description("flxActTranRequestGetActionCount")]RequestGetActionCount,
		[Description("flxActTranRequestGetAction")]RequestGetAction,
		[Description("flxActTranReqActionGetType")]RequestActionGetType,
		[Description("flxActTranReqActionSetAttribute")]RequestActionSetAttribute,
		[Description("flxActTranReqActionGetFLEXnetDictionary")]RequestActionGetFlexNetDictionary,
		[Description("flxActTranReqActionGetVendorDictionary")]RequestActionGetVendorDictionary,
		[Description("flxActTranRequestClearExistingFulfillments")]RequestClearExistingFulfillments,
		[Description("flxActTranRequestAddExistingFulfillment")]RequestAddExistingFulfillment,
		[Description("flxActTranRequestSetExistingFulfillmentDetails")]RequestSetExistingFulfillmentDetails,
		[Description("flxActTranResponseGetFLEXnetDictionary")]ResponseGetFLEXnetDictionary,
		[Description("flxActTranResponseGetVendorDictionary")]ResponseGetVendorDictionary,
		[Description("flxActTranResponseGetActionCount")]ResponseGetActionCount,
		[Description("flxActTranResponseGetAction")]ResponseGetAction,
		[Description("flxActTranRspActionGetType")]ResponseActionGetType,
		[Description("flxActTranRspActionGetAttribute")]ResponseActionGetAttribute,
		[Description("flxActTranRspActionGetFLEXnetDictionary")]ResponseActionGetFLEXnetDictionary,
		[Description("flxActTranRspActionGetVendorDictionary")]ResponseActionGetVendorDictionary,
		[Description("flxActTranDictionaryGetByIndex")]DictionaryGetByIndex,
		[Description("flxActTranDictionaryGetByKey")]DictionaryGetByKey,
		[Description("flxActTranDictionarySetByKey")]DictionarySetByKey,
		[Description("flxActTransactionCreateRecoveryRequest")]CreateRecoveryRequest,
		[Description("flxActTranRspActionGetResult")]ResponseActionGetResult,
		[Description("flxActTransactionSetCommsAttribute")]SetCommsAttribute,
		[Description("flxActTransactionGetCommsAttribute")]GetCommsAttribute,
		/// <summary>
		/// Counting on from Base gives TransactionSend the value 60041, because it is the 41st
		/// member after Base.
		/// </summary>
		[Description("flxActTransactionSend")]TransactionSend,
		[Description("flxActTranReqActionGetAttribute")]RequestActionGetAttribute,
		[Description("flxActTranDictionaryGetCount")]DictionaryGetCount,
		[Description("flxActTranRequestMatchStored")]RequestMatchStored,
		[Description("flxActTransactionDeleteRequestBySeqNo")]DeleteRequestBySeqNo,
		/// <summary>
		/// The last member, worth 60046. Adding new members after this line is the only change that
		/// leaves all existing values intact.
		/// </summary>
		[Description("flxActTransactionGetResponseXML")]GetResponseXML,
	}
}
