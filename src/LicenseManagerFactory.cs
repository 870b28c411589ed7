// ReSharper disable once CheckNamespace
namespace BrimerelFisher.Licensing
{
    public class LicenseManagerFactory : ILicenseManagerFactory
    {
        public ILicenseManager CreateLicenseManager(LicenseServerCommunicationOptions communicationOptions,
            ILoggerFacade logger = null)
        {
            // Every manager made here is a TransactionLicenseManager built with the given options
            // and logger.
            return new TransactionLicenseManager(communicationOptions, logger);
        }
    }
}
