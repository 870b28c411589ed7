/*
 * Named activation error codes in the 50000 range, each paired with display text in a Description
 * attribute. The uint base lets an unsigned result code be cast straight to this type. The
 * numbering is sparse, so casting a code with no member gives an unnamed value. Its ToString is
 * just the number, Enum.IsDefined returns false for it, and it has no Description to read. Any
 * text lookup therefore needs a fallback for such codes.
 */
using System.ComponentModel;

namespace BrimerelFisher.Licensing.FlexNet
{
	/// <summary>
	/// This list of error is a partial list. It contains the more common codes.
	/// Starting error codes apply to flxAct functions only. Other error codes are from the server.
	/// </summary>
	public enum ActivationErrorMajor : uint
	{
		/// <summary>
		/// BaseError opens the range. It is the one member here without a Description, so a text
		/// lookup on it finds no attribute, the same as for an undefined code.
		/// </summary>
		BaseError = 50000,
		[Description("Error caused by an invalid parameter in the function.")] BadParameter = 50001,
		[Description("Insufficient memory.")] CantMalloc = 50002,
		/// <summary>
		/// OpenError and CloseError carry identical Description text, so the text alone cannot tell
		/// these two codes apart. Log the number as well when the difference matters.
		/// </summary>
		[Description("This is an internal error.")] OpenError = 50003,
		[Description("This is an internal error.")] CloseError = 50004,
		[Description("Initialization of API failed.")] InitFailed = 50005,
		[Description("Generate activation request failed.")] ActivationRequestFailed = 50006,
		[Description("Generate return request failed.")] ReturnRequestFailed = 50007,
		[Description("Generate repair request failed.")] RepairRequestFailed = 50008,
		/// <summary>
		/// The numbering skips 50009 before this member, so a cast of 50009 yields an unnamed
		/// value.
		/// </summary>
		[Description("Error when deleting a fulfillment record.")] DeleteFailed = 50010,
		[Description("No matching fulfillment record.")] CantFind = 50011,
		[Description("Corrupt or incomplete trusted storage or ASR.")] InternalError = 50012,
		/// <summary>
		/// 50013 is skipped before this member and has no name.
		/// </summary>
		[Description("Invalid index parameter in API function that requires an index value.")] InvalidIndex = 50014,
		/// <summary>
		/// 50015 is skipped before this member and has no name.
		/// </summary>
		[Description("Specified ASR not found.")] NoAsrFound = 50016,
		[Description("Failed to add ASR to trusted storage.")] AddAsrFailed = 50017,
		[Description("Failed to send request or receive a response for an unspecified reason.")] SendReceiveFailed = 50018,
		[Description("Failed to process response for an unspecified reason.")] ProcessResponseFailed = 50019,
		[Description("Response corrupted.")] UnknownResponse = 50020,
		[Description("This ASR has been activated. It can only be activated once so this request has been refused.")] AsrAlreadyActivated = 50021,
		/// <summary>
		/// 50022 is skipped before this member. This Description is the longest single-sentence
		/// text in the list, so plan for wrapping wherever it is shown.
		/// </summary>
		[Description("Cannot perform requested action because there is an outstanding short code transaction. Only one short code transaction for a given alias can be in progress at any one time.")] ShortCodePending = 50023,
		[Description("Create a short code activation failure.")] ShortCodeActivationFailed = 50024,
		[Description("Create a short code repair failure.")] ShortCodeRepairFailed = 50025,
		[Description("Create a short code return failure.")] ShortCodeReturnFailed = 50026,
		[Description("Cancel a short code transaction failure.")] ShortCodeCancelFailed = 50027,
		[Description("Error while processing a short code response.")] ShortCodeResponseFailed = 50028,
		/// <summary>
		/// The Description joins two alternatives with CRLF pairs. Displayed as is, it spans three
		/// lines: the first case, the word "or", then the second case.
		/// </summary>
		[Description("ASR specified in short code function does not support short codes.\r\nor\r\nShort code ASR specified for use in embedded activation.")] ShortCodeUnsupported = 50029,
		[Description("Failed to load trusted storage or specified ASR.")] LoadFailed = 50030,
		[Description("Failed to disable fulfillment record in trusted storage.")] DisableFailed = 50031,
		[Description("The connection to the license server or Operations server timed out.")] TimedOut = 50032,
		[Description("The license server or operations server did not have enough licenses to satisfy the activation request. Note that the license server will only provide licenses that can be served from a single fulfillment record.")] InsufficientLIcenses = 50033,
		[Description("Server does not support this request type. Normally this occurs when the request is corrupted.")] InvalidRequestType = 50034,
		[Description("The license server has no fulfillment records that match this request.")] NoMatchingFulfillment = 50035,
		[Description("The request is invalid.")] InvalidRequest = 50036,
		[Description("A return request has been sent to a license server that is not the one that served this fulfillment record.")] ReturnOutOfChain = 50037,
		[Description("Return request rejected because maximum count will be exceeded. The maximum count records the original number of licenses in a fulfillment record on a license server.")] MaximumCountExceeded = 50038,
		[Description("Repair request rejected because the specified number of repairs have already been completed for this fulfillment record.")] InsufficientRepairCount = 50039,
		[Description("Error returned by the Operations server.")] OperationsError = 50040,
		/// <summary>
		/// ConnectionFailed (50041) is kept separate from TimedOut (50032), so a caller can tell a
		/// refused or failed connection from one that ran out of time.
		/// </summary>
		[Description("Failed to connect to the license server or Operations server.")] ConnectionFailed = 50041,
		[Description("Error with SSL certificate provided.")] SslError = 50042,
		[Description("Return not allowed because it would orphan fulfillment records created from the fulfillment to be returned.")] ReturnIncomplete = 50043,
		[Description("Error occurred during call to flxActCommonRepairLocalTrustedStorage.")] LocalRepair = 50044,
		[Description("A FlexEnabled application has requested activation from a license server that uses an earlier version of fulfillment records.")] UnsupportedRequestVersion = 50045,
		[Description("A FlexEnabled application has received a response from a license server that contains a fulfillment record that it cannot process.")] UnsupportedResponse = 50046,
		/// <summary>
		/// 50047 is the highest code defined here. Any larger value in the 50000 range, and every
		/// value above it, has no member.
		/// </summary>
		[Description("Configuration Error")] ConfigurationError = 50047,
	}
}
