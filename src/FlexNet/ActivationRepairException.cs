/*
 * Exception for activation repair failures, built from a plain message string.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
    public class ActivationRepairException : FlexNetException
    {
        public ActivationRepairException(string message)
            : base(message)
        {
        }
    }
}
