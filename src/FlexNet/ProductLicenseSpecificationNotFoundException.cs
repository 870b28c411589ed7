/*
 * Exception for a product license specification that cannot be found; it may be created with or
 * without a message.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
    public class ProductLicenseSpecificationNotFoundException : FlexNetException
    {
        public ProductLicenseSpecificationNotFoundException()
        {
        }

        public ProductLicenseSpecificationNotFoundException(string message)
            : base(message)
        {
        }
    }
}
