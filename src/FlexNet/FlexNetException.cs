using System;

namespace BrimerelFisher.Licensing.FlexNet
{
    public class FlexNetException : Exception
    {
        public FlexNetException()
        {
        }

        public FlexNetException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Message is looked up from the enum value through EnumToMessageConverter.
        /// </summary>
        public FlexNetException(Enum errorEnumValue)
            : base(GetMessageFromEnumValue(errorEnumValue))
        {
        }

        public FlexNetException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public FlexNetException(Enum errorEnumValue, Exception innerException)
            : base(GetMessageFromEnumValue(errorEnumValue), innerException)
        {
        }

        protected static string GetMessageFromEnumValue(Enum enumValue)
        {
            // Treated as an error message, so unknown values get the generic unknown error text.
            return EnumToMessageConverter.ToMessage(enumValue, true);
        }
    }
}
