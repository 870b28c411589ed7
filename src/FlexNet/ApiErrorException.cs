/*
 * Raised by Feature when an FNP call returns anything other than Success.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
    public class ApiErrorException : FlexNetException
    {
        public ApiErrorException(ReturnValue returnValue)
            : base(returnValue)
        {
        }
    }
}
