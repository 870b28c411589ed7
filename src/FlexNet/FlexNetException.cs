/*
 * Base exception for the licensing wrapper; subclasses use GetMessageFromEnumValue to turn an enum
 * code into resource text, falling back to the unknown-error template.
 */
using System;

namespace BrimerelFisher.Licensing.FlexNet
{
    public partial class FlexNetException : Exception
    {
        public FlexNetException()
        {
        }

        public FlexNetException(string message)
            : base(message)
        {
        }

        public FlexNetException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected static string GetMessageFromEnumValue(Enum enumValue)
        {
            return EnumToMessageConverter.ToMessage(enumValue, true);
        }
    }
}
