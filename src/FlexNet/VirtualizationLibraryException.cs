/*
 * Exception for virtualization library failures, carrying the native ActivationError it was built
 * from.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
    public class VirtualizationLibraryException : ActivationErrorException
    {
        public VirtualizationLibraryException(ActivationError error)
            : base(error)
        {
        }
    }
}
