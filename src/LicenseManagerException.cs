/*
 * Reports licensing failures from the manager, optionally wrapping an inner exception. The
 * protected constructor lets the runtime rebuild an instance during deserialization.
 */
using System;

// ReSharper disable once CheckNamespace

namespace BrimerelFisher.Licensing
{
    [Serializable]
    public class LicenseManagerException : Exception
    {
        public LicenseManagerException(string message)
            : base(message)
        {
        }

        public LicenseManagerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected LicenseManagerException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
