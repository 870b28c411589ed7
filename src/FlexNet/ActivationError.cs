/*
 * Error triple that the native licensing library fills through out parameters; sequential layout
 * keeps the fields in declared order for marshalling, and minor and system codes default to zero.
 */
using System.Runtime.InteropServices;

namespace BrimerelFisher.Licensing.FlexNet
{
    [StructLayout(LayoutKind.Sequential)]
    public struct ActivationError
    {
        public ActivationErrorMajor MajorError;
        public uint MinorErrorNumber;
        public uint SystemErrorNumber;

        public ActivationError(ActivationErrorMajor majorError, uint minorErrorNumber = 0, uint systemErrorNumber = 0)
        {
            MajorError = majorError;
            MinorErrorNumber = minorErrorNumber;
            SystemErrorNumber = systemErrorNumber;
        }
    }
}
