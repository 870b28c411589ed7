/*
 * Exception types for activation request, short code, response, repair and return operations. Most
 * take only a message. SendRequestException derives from ActivationErrorException and also accepts
 * an ActivationError, which ApplicationActivation uses when no operations error text is available.
 */
using System;

namespace BrimerelFisher.Licensing.FlexNet
{
    public class CreateRequestException : FlexNetException
    {
        public CreateRequestException(string message)
            : base(message)
        {
        }
    }

    public class CancelReturnRequestException : FlexNetException
    {
        public CancelReturnRequestException(string message)
            : base(message)
        {
        }
    }

    public class SendRequestException : ActivationErrorException
    {
        public SendRequestException(string message)
            : base(message)
        {
        }

        public SendRequestException(ActivationError error) : base(error)
        {
        }
    }

    public class ShortCodePendingException : FlexNetException
    {
        public ShortCodePendingException(string message)
            : base(message)
        {
        }
    }

    public class ShortCodeGenerateException : FlexNetException
    {
        public ShortCodeGenerateException(string message)
            : base(message)
        {
        }
    }

    public class ShortCodeCancelException : FlexNetException
    {
        public ShortCodeCancelException(string message)
            : base(message)
        {
        }
    }

    public class ProcessResponseException : FlexNetException
    {
        public ProcessResponseException(string message)
            : base(message)
        {
        }
    }

    public class CreateActRepairException : FlexNetException
    {
        public CreateActRepairException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The enum constructor lets FlexNetException take the message from the value and, when the
    /// value has an ExceptionAttribute, set DefaultFailureType and RecoveryAction from it.
    /// </summary>
    public class SendActRepairException : FlexNetException
    {
        public SendActRepairException(Enum enumValue)
            : base(enumValue)
        {
        }
        public SendActRepairException(string message)
            : base(message)
        {
        }
    }

    public class CreateActReturnException : FlexNetException
    {
        public CreateActReturnException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Like SendActRepairException, accepts either an enum value or a plain message.
    /// </summary>
    public class SendActReturnException : FlexNetException
    {
        public SendActReturnException(Enum enumValue)
            : base(enumValue)
        {
        }

        public SendActReturnException(string message)
            : base(message)
        {
        }
    }
}
