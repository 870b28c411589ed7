/*
 * Kinds of request action, numbered 1 to 3: activate, return, repair.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
	internal enum TransactionRequestActionType
	{
		Activate = 1,
		Return = 2,
		Repair = 3
	}
}
