/*
 * Exception types raised by CommonLibrary. CommonLibraryException accepts nothing, an enum value
 * or a message; an enum value lets FlexNetException derive the message and failure metadata from
 * the value's ExceptionAttribute.
 */
using System;

namespace BrimerelFisher.Licensing.FlexNet
{
    public class CommonLibraryException : FlexNetException
    {
        public CommonLibraryException()
        {
        }

        public CommonLibraryException(Enum enumValue)
            : base(enumValue)
        {
        }

        public CommonLibraryException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Carries the InitReturnValue from library init, and its message comes from that enum value.
    /// </summary>
    public class InitException : CommonLibraryException
    {
        public InitException(InitReturnValue returnValue)
            : base(returnValue)
        {
        }
    }

    /// <summary>
    /// Derives from ActivationErrorException rather than CommonLibraryException, so a catch of
    /// CommonLibraryException does not catch a failed handle open.
    /// </summary>
    public class OpenHandleException : ActivationErrorException
    {
        public OpenHandleException(ActivationError error)
            : base(error)
        {
        }
    }

    public class CloseHandleException : CommonLibraryException
    {
        public CloseHandleException(string message)
            : base(message)
        {
        }
    }

    public class SetServerException : CommonLibraryException
    {
        public SetServerException(string message)
            : base(message)
        {
        }
    }

    public class SetCommunicationTypeException : CommonLibraryException
    {
        public SetCommunicationTypeException(string message)
            : base(message)
        {
        }
    }

    public class SetCallbackException : CommonLibraryException
    {
        public SetCallbackException(string message)
            : base(message)
        {
        }
    }

    public class SetProxyException : CommonLibraryException
    {
        public SetProxyException(string message)
            : base(message)
        {
        }
    }
}
