/*
 * Status of an asynchronous request as uint values: 0 to 3 are final outcomes, 4 to 11 are
 * progress stages numbered in their listed order, and each member's Description attribute holds
 * its display text.
 */
using System.ComponentModel;

namespace BrimerelFisher.Licensing
{
	public enum AsyncStatus : uint
	{
		// Status When Done
		[Description("Error")]
		Error = 0,
		[Description("Success")]
		Success = 1,
		[Description("Not set")]
		NotSet = 2,
		[Description("Cancelled by caller")]
		CancelledByCaller = 3,

		// Request in progress status detail
		[Description("Creating request")]
		CreatingRequest = 4,
		[Description("Request created")]
		RequestCreated = 5,
		[Description("Context created")]
		ContextCreated = 6,
		[Description("Connected to remote server")]
		Connected = 7,
		[Description("Request Sent")]
		RequestSent = 8,
		[Description("Polling for response")]
		Polling = 9,
		[Description("Waiting for response")]
		Waiting = 10,
		[Description("Done")]
		Done = 11,
	};
}
