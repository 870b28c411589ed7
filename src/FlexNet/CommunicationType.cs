/*
 * Destination of a transaction's communication: none, license server, or operations server.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
	public enum CommunicationType
	{
		None = 0x00,
		LicenseServer = 0x01,
		OperationsServer = 0x04,
	}
}
