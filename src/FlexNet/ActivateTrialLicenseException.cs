/*
 * Exception for failed trial license activation, carrying the native ActivationError.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
    public class ActivateTrialLicenseException : ActivationErrorException
    {
        public ActivateTrialLicenseException(ActivationError error)
            : base(error)
        {
        }
    }
}
