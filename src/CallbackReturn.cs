/*
 * Reply from a status callback: carry on with the request or cancel it.
 */
namespace BrimerelFisher.Licensing
{
	public enum CallbackReturn
	{
		ContinueRequest,
		CancelRequest
	}
}
