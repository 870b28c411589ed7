/*
 * Holds the server address, communication type, proxy credentials and timing values used for
 * license-server communication. The constructor sets a default activation service address and the
 * OperationsServer type, leaving the rest at their type defaults.
 */
using BrimerelFisher.Licensing.FlexNet;

// ReSharper disable once CheckNamespace

namespace BrimerelFisher.Licensing
{
    public class LicenseServerCommunicationOptions
    {
        public LicenseServerCommunicationOptions()
        {
            ServerUri = "https://activation.example/control/vendor/ActivationService";
            CommunicationType = CommunicationType.OperationsServer;
        }

        public string ServerUri { get; set; }

        public CommunicationType CommunicationType { get; set; }

        /// <summary>
        /// The license manager applies the proxy only when this is non-empty and the type is
        /// OperationsServer.
        /// </summary>
        public string ProxyHost { get; set; }

        public int ProxyPort { get; set; }

        public string ProxyUserName { get; set; }

        public string ProxyPassword { get; set; }

        public uint ServerTimeoutSeconds { get; set; }

        public uint ServerPollingIntervalSeconds { get; set; }
    }
}
