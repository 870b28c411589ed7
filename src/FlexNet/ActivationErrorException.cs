/*
 * Exception carrying an ActivationError; its message combines the major code's resource text with
 * its numeric value and the minor and system numbers.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
    public class ActivationErrorException : FlexNetException
    {
        protected static string BuildMessage(ActivationError error)
        {
            return string.Format("{0} (Code={1})\nMinor Error: {2}\nSystem Error: {3}", GetMessageFromEnumValue(error.MajorError),
                                 (int)error.MajorError, error.MinorErrorNumber, error.SystemErrorNumber);
        }

        /// <summary>
        /// Leaves ActivationError at its default value, for subclasses that only have text.
        /// </summary>
        protected ActivationErrorException(string message)
            : base(message)
        {
        }

        public ActivationErrorException(ActivationError error)
            : base(BuildMessage(error))
        {
            ActivationError = error;
        }

        public ActivationError ActivationError { get; private set; }
    }
}
