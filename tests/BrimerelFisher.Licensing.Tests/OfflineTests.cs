/*
 * Offline transactions. The manager writes a request XML, Post sends it to the local LicenseServer
 * as a user would carry it, and the response goes back to the matching Process method. The server
 * refuses everything, so the tests check that its reason reaches the exception message. They also
 * check that mismatched or malformed responses are rejected with specific TransactionError values,
 * and that a pending return disables the licence until cancelled.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using BrimerelFisher.Licensing.FlexNet;
using Xunit;

namespace BrimerelFisher.Licensing.Tests
{
	public class OfflineTests : ServerTestFolder
	{
		private const string Refusal = "Activate of product XCALI-DEMO refused: this licence server grants no licences.";

		[Fact]
		public void OfflineActivationIsRefusedWithTheServersReason()
		{
			var manager = CreateManager(Options);
			// Accented characters in the name and company are folded to plain ASCII in the
			// Reference text. Without name, email and company, no Company part is written.
			var request = XElement.Parse(manager.GenerateActivationRequest("XCALI-DEMO", "AC-1", "Jürgen Müller", "jm@example.com", "Société Générale"));
			Assert.Equal("XCALI-DEMO", request.Element("VendorDictionary").Element("Entry").Element("Value").Value);
			Assert.Equal("AC-1", request.Element("Action").Element("Attribute").Value);
			Assert.Contains("Company: Societe Generale, Name: Jurgen Muller, Email: jm@example.com, Context: Activate XCALI-DEMO with activation code AC-1.",
				request.Element("Reference").Value);
			Assert.DoesNotContain("Company:", XElement.Parse(manager.GenerateActivationRequest("XCALI-DEMO", "AC-2")).Element("Reference").Value);

			// The server's Reason text is prefixed with "Licensing transaction failed: ", and no
			// licence is created.
			var refused = Assert.Throws<LicenseManagerException>(() => manager.ProcessActivationResponse(Post(request.ToString())));
			Assert.Equal("Licensing transaction failed: " + Refusal, refused.Message);
			Assert.Empty(manager.GetProductLicenses("XCALI-DEMO", true));
		}

		[Fact]
		public void ResponsesThatDoNotFitAreRefusedByTheActivationLibrary()
		{
			var manager = CreateManager(Options);
			manager.ActivateTrialLicense(TrialAsr("XCALI-DEMO", 86400));
			var response = XElement.Parse(Post(manager.GenerateActivationRequest("XCALI-DEMO", "AC-1")));

			void Refused(TransactionError expected, string responseXml)
			{
				var e = Assert.Throws<TransactionException>(() => manager.ProcessActivationResponse(responseXml));
				Assert.Equal(expected, e.TransactionError);
				Assert.Contains("(" + expected + ")", e.Message);
			}

			// Each altered copy breaks one link to the stored request: the host prefix changes the
			// machine, the request prefix changes the id, and plain text is not XML. None of these
			// removes the trial.
			Refused(TransactionError.RequestGeneratedFromDifferentMachine, response.ToString().Replace("host=\"", "host=\"elsewhere-"));
			Refused(TransactionError.NoStoredRequestForResponse, response.ToString().Replace("request=\"", "request=\"unknown-"));
			Refused(TransactionError.ResponseNotXml, "this is not XML");
			Assert.NotNull(manager.GetProductLicense("XCALI-DEMO"));

			var grant = XElement.Parse(response.ToString());
			// Renaming the Deny action to Create makes the response look like a grant. Its
			// signature check fails, the correction attempt is logged as a warning, and afterwards
			// the product has no licence at all.
			grant.Element("Action").SetAttributeValue("type", "Create");
			Refused(TransactionError.InvalidFirstResponseSignature, grant.ToString());
			Assert.Empty(manager.GetProductLicenses("XCALI-DEMO", true));
			Assert.Contains(Logger.Messages, m => m.StartsWith("Warning: Attempting to correct the offline activation failure"));
		}

		[Fact]
		public void PendingReturnDisablesTheLicenseUntilCancelled()
		{
			var manager = CreateManager(Options);
			manager.ActivateTrialLicense(TrialAsr("XCALI-DEMO", 86400, "INCREMENT demo_feature brimerel 1.0 permanent uncounted"));
			var license = manager.GetProductLicense("XCALI-DEMO");
			// Cancelling when no return is pending throws.
			Assert.Throws<LicenseManagerException>(() => manager.CancelReturnRequest(license));

			// Generating the return request alone turns the licence Disabled, so checking out its
			// features fails.
			var request = manager.GenerateReturnRequest(license);
			var pending = manager.GetProductLicense("XCALI-DEMO");
			Assert.Equal(ProductLicenseType.Disabled, pending.LicenseType);
			Assert.Throws<ApiErrorException>(() => license.Features[0].CheckOut());

			// A refused return leaves the licence Disabled. Only CancelReturnRequest brings it
			// back to Trial, and cancelling a second time throws CancelReturnRequestException.
			var refused = Assert.Throws<LicenseManagerException>(() => manager.ProcessReturnResponse(Post(request)));
			Assert.Contains("Return of product XCALI-DEMO refused", refused.Message);
			Assert.Equal(ProductLicenseType.Disabled, manager.GetProductLicense("XCALI-DEMO").LicenseType);

			manager.CancelReturnRequest(pending);
			Assert.Equal(ProductLicenseType.Trial, manager.GetProductLicense("XCALI-DEMO").LicenseType);
			Assert.Throws<CancelReturnRequestException>(() => manager.CancelReturnRequest(pending));
		}

		[Fact]
		public void OfflineRepairIsRefusedWithTheServersReason()
		{
			var manager = CreateManager(Options);
			manager.ActivateTrialLicense(TrialAsr("XCALI-DEMO", 86400));
			var license = manager.GetProductLicense("XCALI-DEMO");

			var request = XElement.Parse(manager.GenerateRepairRequest(license));
			// The repair request carries the licence's fulfilment id as its action attribute.
			Assert.Equal(license.FulfillmentId, request.Element("Action").Element("Attribute").Value);
			var refused = Assert.Throws<LicenseManagerException>(() => manager.ProcessRepairResponse(Post(request.ToString())));
			Assert.Contains("Repair of product XCALI-DEMO refused", refused.Message);

			// Emptying field 1, the fulfilment id, makes repair generation throw
			// ArgumentException. The next edit matches that record by its now empty id and empties
			// field 3, giving a licence with a null ProductId, which also throws.
			EditRecord(license.FulfillmentId, 1, "");
			Assert.Throws<ArgumentException>(() => manager.GenerateRepairRequest(manager.GetProductLicense("XCALI-DEMO")));
			EditRecord("", 3, "");
			Assert.ThrowsAny<ArgumentException>(() => manager.GenerateRepairRequest(manager.GetAllProductLicenses(true).Single(l => l.ProductId == null)));
		}
	}
}
