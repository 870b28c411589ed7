namespace BrimerelFisher.Licensing.FlexNet
{
	/// <summary>
	/// The numbers are grouped by hundreds and tens per attribute family. They must match what the
	/// engine expects.
	/// </summary>
	internal enum TransactionCommunicationParameter
	{
		// All communication methods (NONE should be used for offline activation)
		CommunicationType = 1, // FNP_Act_Comm_Type_Attr

		// FNP_Act_Comm_Soap_Attr
		ServerUri = 10, //route to server.

		// FNP_Act_Comm_Soap_Proxy_Attr
		ProxyHost = 21,
		ProxyPort = 22,
		ProxyUser = 23,
		ProxyPassword = 24,

		// FNP_Act_Comm_Soap_SSL_Attr
		SslCaCert = 30, // Path (and filename) to the local CA file
		SslCaPath = 31, // Path to a directory containing multiple CA files

		// Network connection properties
		ServerTimeout = 40,
		ServerPollInterval = 41,
	}
}
