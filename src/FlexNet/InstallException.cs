/*
 * Install failure exception built either from an InstallationCode, whose text comes from
 * FlexNetException's enum handling, or from a message with an inner exception.
 */
using System;

namespace BrimerelFisher.Licensing.FlexNet
{
    public class InstallException : FlexNetException
    {
        public InstallException(InstallationCode errorCode)
            : base(errorCode)
        {
        }

        public InstallException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
