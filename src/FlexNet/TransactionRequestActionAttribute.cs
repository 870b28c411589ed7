/*
 * Attribute keys, numbered from 1, that can be set on a request action.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
	internal enum TransactionRequestActionAttribute
	{
		RightsIdType = 1,
		RightsIdValue = 2,
		FulfillmentId = 3,
		Reason = 4,
		Count = 5,
		ExpirationType = 6,
		ExpirationValue = 7
	}
}
