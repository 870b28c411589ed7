/*
 * Builds a license manager from communication options and an optional logger.
 */
namespace BrimerelFisher.Licensing
{
	public interface ILicenseManagerFactory
	{
		ILicenseManager CreateLicenseManager(LicenseServerCommunicationOptions communicationOptions, ILoggerFacade logger = null);
	}
}
