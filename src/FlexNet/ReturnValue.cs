/*
 * Basic routine results: 0 for success and 1 to 3 for distinct failures.
 */
using System.ComponentModel;

namespace BrimerelFisher.Licensing.FlexNet
{
	public enum ReturnValue
	{
		[Description("Success")]
		Success = 0,

		[Description("Routine failed")]
		Failed = 1,

		[Description("Invalid handler")]
		JobHandleNull = 2,

		[Description("Null pointer")]
		PointerNull = 3,
	}
}
