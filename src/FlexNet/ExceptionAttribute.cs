using System;

namespace BrimerelFisher.Licensing.FlexNet
{
    /// <summary>
    /// Marks an error enum field with the failure type and recovery action that FlexNetException
    /// takes from it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ExceptionAttribute : Attribute
    {
        public FailureType FailureType { get; set; }

        public RecoveryAction RecoveryAction { get; set; }
    }

    /// <summary>
    /// The kind of failure an exception stands for; no error field names one yet.
    /// </summary>
    public enum FailureType
    {
    }

    /// <summary>
    /// What a caller can do to recover from an exception; no error field names one yet.
    /// </summary>
    public enum RecoveryAction
    {
    }
}
