/*
 * Receives the previous and new status and decides whether the request continues.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
	public delegate CallbackReturn StatusCallback(AsyncStatus oldStatus, AsyncStatus newStatus);
}
