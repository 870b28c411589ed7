/*
 * Exception for activation return failures, built from a plain message string.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
    public class ActivationReturnException : FlexNetException
    {
        public ActivationReturnException(string message)
            : base(message)
        {
        }
    }
}
