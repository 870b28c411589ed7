/*
 * Thrown when the native activation object cannot be created, carrying the last-error description.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
    public class CreateClientException : FlexNetException
    {
        public CreateClientException(string message) : base(message)
        {
        }
    }
}
