using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using BrimerelFisher.Licensing.Stubs;

namespace BrimerelFisher.Licensing.Tests
{
	/// <summary>
	/// A test folder with the licence server stand-in listening on a free loopback port.
	/// </summary>
	public abstract class ServerTestFolder : TestFolder, System.IDisposable
	{
		private static readonly HttpClient Client = new HttpClient();

		protected ServerTestFolder()
		{
			ServerUri = "http://127.0.0.1:" + FreePort() + "/ActivationService";
			Server = new LicenseServer(ServerUri);
		}

		protected string ServerUri { get; }

		protected LicenseServer Server { get; }

		protected LicenseServerCommunicationOptions Options => new LicenseServerCommunicationOptions { ServerUri = ServerUri, ServerTimeoutSeconds = 5 };

		protected static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Posts a request to the server stand-in, as a user does with an offline request, and
		/// gives its response.
		/// </summary>
		protected string Post(string requestXml)
		{
			var response = Client.PostAsync(ServerUri, new StringContent(requestXml, Encoding.UTF8, "text/xml")).Result;
			response.EnsureSuccessStatusCode();
			return response.Content.ReadAsStringAsync().Result;
		}

		public new void Dispose()
		{
			Server.Dispose();
			base.Dispose();
		}
	}
}
