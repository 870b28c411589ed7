/*
 * Thrown by CommonLibrary.RepairLocalTrustedStorage when the native repair fails, carrying its
 * ActivationError.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
    public class RepairTrustedStorageException : ActivationErrorException
    {
        public RepairTrustedStorageException(ActivationError error)
            : base(error)
        {
        }
    }
}
