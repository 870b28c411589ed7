/*
 * Online transactions against the local LicenseServer, which refuses every request. The tests
 * check that the server's reason reaches the exception, that StatusUpdate reports each step in
 * order and that a cancelled request is not sent. They also check that unreachable servers,
 * proxies and timeouts fail with TransactionException, and that return and repair leave the
 * licence as it was. The server's RequestsReceived count shows whether a request was actually
 * posted.
 */
using System.Collections.Generic;
using BrimerelFisher.Licensing.FlexNet;
using Xunit;

namespace BrimerelFisher.Licensing.Tests
{
	public class OnlineTests : ServerTestFolder
	{
		/// <summary>
		/// The expected order of StatusUpdate statuses for one request that gets an answer.
		/// </summary>
		private static readonly AsyncStatus[] Progress =
		{
			AsyncStatus.CreatingRequest, AsyncStatus.RequestCreated, AsyncStatus.Connected,
			AsyncStatus.RequestSent, AsyncStatus.Waiting, AsyncStatus.Done
		};

		[Fact]
		public void OnlineActivationIsRefusedWithTheServersReason()
		{
			var manager = CreateManager(Options);
			var statuses = new List<AsyncStatus>();
			manager.StatusUpdate += (sender, e) => statuses.Add(e.NewStatus);

			var refused = Assert.Throws<LicenseManagerException>(() => manager.ActivateOnline("XCALI-DEMO", "AC-1"));
			Assert.Equal("Licensing transaction failed: Activate of product XCALI-DEMO refused: this licence server grants no licences.", refused.Message);
			Assert.Equal(Progress, statuses);

			// The overload with contact details also posts a request, which makes two in all.
			Assert.Throws<LicenseManagerException>(() => manager.ActivateOnline("XCALI-DEMO", "AC-1", "Name", "name@example.com", "Company"));
			Assert.Equal(2, Server.RequestsReceived);
			Assert.Empty(manager.GetProductLicenses("XCALI-DEMO", true));
		}

		[Fact]
		public void CancelledRequestIsNeverSent()
		{
			var manager = CreateManager(Options);
			// Cancelling from the status handler stops the transaction before anything reaches the
			// server.
			manager.StatusUpdate += (sender, e) => e.Cancel = true;
			Assert.Throws<TransactionException>(() => manager.ActivateOnline("XCALI-DEMO", "AC-1"));
			Assert.Equal(0, Server.RequestsReceived);
		}

		[Theory]
		[InlineData("http://127.0.0.1:{0}/closed")]
		[InlineData("https://127.0.0.1:{0}/ActivationService")]
		public void UnreachableServerFailsToConnect(string uri)
		{
			var options = Options;
			// FreePort returns a port whose listener has already been stopped, so both the plain
			// and the https URL fail to connect.
			options.ServerUri = string.Format(uri, FreePort());
			var manager = CreateManager(options);
			var failed = Assert.Throws<TransactionException>(() => manager.ActivateOnline("XCALI-DEMO", "AC-1"));
			Assert.Contains("Failed to connect to the license server or Operations server.", failed.Message);
		}

		[Fact]
		public void ProxyAndTimeoutSettingsAreHonoured()
		{
			var options = Options;
			// A proxy on a closed port fails before the server sees anything. Pointing the proxy
			// at the server's own port with credentials lets the request through, as the count of
			// 1 shows.
			options.ProxyHost = "127.0.0.1";
			options.ProxyPort = FreePort();
			Assert.Throws<TransactionException>(() => CreateManager(options).ActivateOnline("XCALI-DEMO", "AC-1"));
			Assert.Equal(0, Server.RequestsReceived);

			options.ProxyPort = new System.Uri(ServerUri).Port;
			options.ProxyUserName = "user";
			options.ProxyPassword = "secret";
			Assert.Throws<LicenseManagerException>(() => CreateManager(options).ActivateOnline("XCALI-DEMO", "AC-1"));
			Assert.Equal(1, Server.RequestsReceived);

			// A listener that accepts connections but never answers, combined with a one-second
			// timeout, makes the request time out.
			var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			silent.Start();
			try
			{
				options = Options;
				options.ServerUri = "http://127.0.0.1:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port + "/";
				options.ServerTimeoutSeconds = 1;
				var timedOut = Assert.Throws<TransactionException>(() => CreateManager(options).ActivateOnline("XCALI-DEMO", "AC-1"));
				Assert.Contains("timed out", timedOut.Message);
			}
			finally
			{
				silent.Stop();
			}
		}

		[Fact]
		public void OnlineReturnAndRepairAreRefusedAndTheLicenseStaysEnabled()
		{
			var manager = CreateManager(Options);
			manager.ActivateTrialLicense(TrialAsr("XCALI-DEMO", 86400));
			var license = manager.GetProductLicense("XCALI-DEMO");

			// A refused online return leaves the licence a Trial, unlike the offline return
			// request, which disables it until cancelled.
			var returnRefused = Assert.Throws<LicenseManagerException>(() => manager.ReturnOnline(license));
			Assert.Contains("Return of product XCALI-DEMO refused", returnRefused.Message);
			Assert.Equal(ProductLicenseType.Trial, manager.GetProductLicense("XCALI-DEMO").LicenseType);

			var repairRefused = Assert.Throws<LicenseManagerException>(() => manager.RepairOnline(license));
			Assert.Contains("Repair of product XCALI-DEMO refused", repairRefused.Message);
		}
	}
}
