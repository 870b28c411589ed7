using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace BrimerelFisher.Licensing.FlexNet
{
    /// <summary>
    /// Licensing XL exceptions.
    /// </summary>
    [Serializable]
    public partial class FlexNetException : Exception
    {
        /// <summary>
        /// Initializes a generic Licensing XL failure.
        /// </summary>
        /// <param name="enumValue">Enumerated value passed as message.</param>
        public FlexNetException(Enum enumValue)
            : base((enumValue is Enum)
                ? enumValue.ToMessage()
                : "")
        {
            if (null == enumValue)
            {
                throw new ArgumentNullException("enumValue");
            }
            // Non-enum values throw here; a null enum throws ArgumentNullException.
            var type = enumValue.GetType();
            if (!type.IsEnum)
            {
                throw new ArgumentException("Must be an enumed type", "enumValue");
            }

            // Values without a named field, such as combined flags, get no attribute and keep
            // default failure type and recovery action.
            var name = Enum.GetName(type, enumValue);
            var info = name != null ? type.GetField(name, BindingFlags.Public | BindingFlags.Static) : null;

            var attr = info != null ? (ExceptionAttribute)Attribute.GetCustomAttribute(info, typeof(ExceptionAttribute), false) : null;

            // Once set, Message is always derived from this value rather than the base text.
            EnumValue = enumValue;
            if (attr != null)
            {
                DefaultFailureType = attr.FailureType;
                RecoveryAction = attr.RecoveryAction;
            }
        }

        /// <summary>
        /// Initializes a generic Licensing XL failure.
        /// </summary>
        /// <param name="enumValue">Enumerated message value.</param>
        /// <param name="innerException">Inner exception.</param>
        public FlexNetException(Enum enumValue, Exception innerException)
            : base((enumValue is Enum)
                ? enumValue.ToMessage()
                : "", innerException)
        {
            if (null == enumValue)
            {
                throw new ArgumentNullException("enumValue");
            }
            var type = enumValue.GetType();
            if (!type.IsEnum)
            {
                throw new ArgumentException("Must be an enumed type", "enumValue");
            }

            var name = Enum.GetName(type, enumValue);
            var info = name != null ? type.GetField(name, BindingFlags.Public | BindingFlags.Static) : null;

            var attr = info != null ? (ExceptionAttribute)Attribute.GetCustomAttribute(info, typeof(ExceptionAttribute), false) : null;

            EnumValue = enumValue;
            if (attr != null)
            {
                DefaultFailureType = attr.FailureType;
                RecoveryAction = attr.RecoveryAction;
            }
        }

        /// <summary>
        /// Serialization constructor; EnumValue and the attribute values are not restored.
        /// </summary>
        protected FlexNetException(SerializationInfo info, StreamingContext streamingContext)
            : base(info, streamingContext)
        {
        }

        public Enum EnumValue { get; private set; }

        /// <summary>
        /// Returns EnumToMessageConverter.ToMessage if the enumValue is an Enum. Returns the message when there is no enum code. 
        /// </summary>
        public override string Message
        {
            get
            {
                // An enum code takes precedence over any message passed to the base.
                if (EnumValue != null)
                    return EnumToMessageConverter.ToMessage(EnumValue);
                return base.Message;
            }
        }

        /// <summary>
        /// The default FailureType associated with this exception
        /// </summary>
        public FailureType DefaultFailureType { get; set; }

        /// <summary>
        /// The default RecoveryAction associated with this exception
        /// </summary>
        public RecoveryAction RecoveryAction { get; set; }
    }
}
