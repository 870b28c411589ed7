/*
 * Transaction error codes on a uint base, each with Description text, grouped by hundreds. Codes
 * from 51100 cover resources, from 51200 development-time misuse, from 51300 response processing,
 * from 51400 general run-time failures, and from 51500 bad parameters. Dividing by 100 places a
 * code in its block. For example, 51306 / 100 = 513, which is the response-processing block.
 */
using System.ComponentModel;

namespace BrimerelFisher.Licensing.FlexNet
{
	public enum TransactionError : uint
	{
		/// <summary>
		/// Only Success is 0, which is also the enum default. Every failure code is 51100 or
		/// higher.
		/// </summary>
		[Description("Success")]
		Success = 0,

		/// <summary>
		/// Each block opens with a general member at its round hundred (51100, 51200, 51300, 51400,
		/// 51500), followed by more specific codes.
		/// </summary>
		[Description("Error caused by lack of resources.")]
		LackOfResources = 51100,

		[Description("Out of memory.")]
		OutOfMemory = 51101,

		/// <summary>
		/// The 51200 block covers misuse in how handles or input XML were supplied.
		/// </summary>
		[Description("Development time error.")]
		DevelopmentError = 51200,

		[Description("Invalid handle.")]
		InvalidHandle = 51201,

		[Description("Invalid transaction handle.")]
		InvalidTransactionHandle = 51202,

		[Description("Invalid request handle.")]
		InvalidRequestHandle = 51203,

		[Description("Invalid communications XML.")]
		InvalidCommsXml = 51204,

		[Description("Invalid dictionary XML.")]
		InvalidDictionaryXml = 51205,

		[Description("Invalid request XML.")]
		InvalidRequestXml = 51206,

		[Description("Unexpected failure.")]
		UnexpectedFailure = 51207,

		[Description("Invalid fulfillment record XML.")]
		InvalidFulfillmentXml = 51208,

		/// <summary>
		/// The 51300 block covers failures while checking or applying a response: its XML, its
		/// signatures, and whether it matches a stored request.
		/// </summary>
		[Description("Response processing error.")]
		ResponseProcessingError = 51300,

		[Description("Response XML header invalid or wrong XML namespace.")]
		InvalidHeaderInXmlResponse = 51301,

		[Description("Mandatory XML element missing in response.")]
		MandatoryElementMissingInResponse = 51302,

		[Description("Not a composite response.")]
		NotACompositeResponse = 51303,

		[Description("Response XML version number not supported.")]
		ResponseVersionNotSupported = 51304,

		[Description("Response XML is invalid.")]
		InvalidResponseXml = 51305,

		/// <summary>
		/// 51306 covers the first or only signature, and 51309 covers any later one, so the code
		/// shows which signature in a response failed.
		/// </summary>
		[Description("First (or only) response signature is invalid.")]
		InvalidFirstResponseSignature = 51306,

		[Description("No stored request for this response.")]
		NoStoredRequestForResponse = 51307,

		[Description("Request generated on a different machine.")]
		RequestGeneratedFromDifferentMachine = 51308,

		[Description("Second or subsequent response signature invalid.")]
		InvalidResponseSignature = 51309,

		[Description("Invalid or missing response action attribute.")]
		InvalidOrMissingResponseAction = 51310,

		[Description("One or more response actions failed.")]
		ResponseActionFailed = 51311,

		[Description("Response XML signature version number not supported.")]
		UnsupportedResponseXmlSignatureVersion = 51312,

		[Description("The response is not an XML document.")]
		ResponseNotXml = 51313,

		[Description("Can't invoke response actions when matching request not pending.")]
		MatchingRequestNotPending = 51314,

		[Description("Can't invoke non-configuration response actions when matching request is UNTRUSTED.")]
		MatchingRequestNotTrusted = 51315,

		/// <summary>
		/// The 51400 block covers storage, communication, attribute and request-state failures
		/// during a transaction.
		/// </summary>
		[Description("General error.")]
		GeneralError = 51400,

		[Description("Trusted storage load failed.")]
		TrustedStorageLoadFailed = 51401,

		[Description("Trusted storage save failed.")]
		TrustedStorageSaveFailed = 51402,

		[Description("Failed to initialize communications.")]
		CommInitializationFailed = 51403,

		[Description("Failed to send request.")]
		RequestSendFailed = 51404,

		[Description("Failed to access attribute.")]
		FailedToAccessAttribute = 51405,

		[Description("Fulfillment record is disabled.")]
		FulfillmentRecordDisabled = 51406,

		[Description("Fulfillment record is trusted.")]
		FulfillmentRecordTrusted = 51407,

		[Description("Fulfillment Record is disabled.")]
		FulfillmentRecordUntrusted = 51408,

		[Description("No response available.")]
		ResponseNotFound = 51409,

		[Description("No request available.")]
		RequestNotFound = 51410,

		[Description("Request not in correct state for attempted operation.")]
		IncorrectRequestState = 51411,

		[Description("Trusted storage section does not exist. Could be that the server has omitted a configuration action from the response.")]
		TrustedStorageSectionFailed = 51412,

		[Description("Action not allowed on 3-Server non-primary node.")]
		ThreeServerNotPrimary = 51413,

		/// <summary>
		/// The 51500 block covers invalid arguments such as indexes, keys and pointers.
		/// </summary>
		[Description("Invalid parameter.")]
		InvalidParameter = 51500,

		[Description("Invalid FulfillmentId.")]
		InvalidFulfillmentId = 51501,

		[Description("Unknown dictionary key.")]
		UnknownDictionaryKey = 51502,

		[Description("Invalid dictionary index.")]
		InvalidDictionaryIndex = 51503,

		[Description("Invalid pointer parameter.")]
		InvalidPointerParameter = 51504,

		[Description("Invalid action index.")]
		InvalidActionIndex = 51505,

		[Description("Invalid request index.")]
		InvalidRequestIndex = 51506,

		/// <summary>
		/// 51507 is the highest code defined here.
		/// </summary>
		[Description("Request is read only and cannot be changed.")]
		RequestIsReadOnly = 51507
	}
}
