/*
 * Kinds of fulfillment record, numbered 0 to 7 on a uint base with Description display text. A
 * default-initialized value reads as Unknown.
 */
using System.ComponentModel;

namespace BrimerelFisher.Licensing.FlexNet
{
	public enum FulfillmentType : uint
	{
		[Description("Unknown")] Unknown = 0,
		[Description("Trial")] Trial = 1,
		[Description("Short Code")] ShortCode = 2,
		[Description("Emergency")] Emergency = 3,
		[Description("Served Activation")] ServedActivation = 4,
		[Description("Served Overdraft Activation")] ServedOverdraftActivation = 5,
		[Description("Publisher Activation")] PublisherActivation = 6,
		[Description("Publisher Overdraft Activation")] PublisherOverdraftActivation = 7
	}
}
