/*
 * Exercises the licence manager against trusted storage kept in each test's own current folder.
 * The tests cover the built-in trial installed on first creation, loading trial ASRs, choosing the
 * best licence by type, which licences count as valid, activation service registration and the
 * internet check. TrialAsr builds trial XML, and AddRecord and EditRecord write or alter
 * tab-separated records in the storage file. Results are then read back through the manager.
 */
using System;
using System.IO;
using System.Linq;
using BrimerelFisher.Licensing.FlexNet;
using Xunit;

namespace BrimerelFisher.Licensing.Tests
{
	public class ManagerTests : TestFolder
	{
		private const string DemoFeature = "INCREMENT demo_feature brimerel 1.0 permanent uncounted";

		[Fact]
		public void NewManagerInstallsTheBuiltInTrialOnce()
		{
			using (var manager = new LicenseManagerFactory().CreateLicenseManager(new LicenseServerCommunicationOptions(), Logger))
			{
				Assert.False(string.IsNullOrEmpty(manager.Version));
				// The virtual-machine flag is only asserted on hosts whose /proc/cpuinfo shows the
				// hypervisor flag; elsewhere either answer passes.
				if (File.ReadAllText("/proc/cpuinfo").Contains(" hypervisor"))
					Assert.True(manager.IsVirtualMachine);
				var trial = Assert.Single(manager.GetAllProductLicenses(false));
				Assert.Equal("XCALI-BRIMEREL", trial.ProductId);
				Assert.Equal(ProductLicenseType.Trial, trial.LicenseType);
				Assert.Equal("XCALI-BRIMEREL", Assert.Single(trial.Features).Name);
				Assert.Contains(Logger.Messages, m => m.Contains("XCALI-BRIMEREL license installed into trusted storage."));
			}

			// A second manager on the same folder, created after the first was disposed, still
			// sees exactly one licence, so the built-in trial is not installed twice.
			var second = CreateManager();
			Assert.Single(second.GetAllProductLicenses(true));
		}

		[Fact]
		public void TrialAsrLoadsOnce()
		{
			var manager = CreateManager();
			// 10 * 86400 seconds is a ten-day trial. RemainingDays may read 9 or 10 because time
			// passes between loading and reading.
			manager.ActivateTrialLicense(TrialAsr("XCALI-DEMO", 10 * 86400, DemoFeature, "FEATURE other_feature brimerel 2.0 permanent 3"));

			var trial = Assert.Single(manager.GetProductLicenses("XCALI-DEMO", false));
			Assert.Equal(ProductLicenseType.Trial, trial.LicenseType);
			Assert.Equal(FulfillmentType.Trial, trial.FulfillmentType);
			Assert.Equal(TrustFlags.FullyTrusted, trial.TrustFlags);
			Assert.Equal(new[] { "demo_feature", "other_feature" }, trial.Features.Select(f => f.Name));
			Assert.Equal(FeatureType.Feature, trial.Features[1].FeatureType);
			Assert.InRange(trial.RemainingDays, 9, 10);
			Assert.Contains("Product ID: XCALI-DEMO", trial.ToString());

			// Loading the same product again is refused with AsrAlreadyActivated, even with a
			// different duration, and the existing licence stays the only one, unchanged.
			var refused = Assert.Throws<ActivateTrialLicenseException>(() => manager.ActivateTrialLicense(TrialAsr("XCALI-DEMO", 86400)));
			Assert.Equal(ActivationErrorMajor.AsrAlreadyActivated, refused.ActivationError.MajorError);
			Assert.Equal(trial, Assert.Single(manager.GetProductLicenses("XCALI-DEMO", true)));
		}

		[Fact]
		public void AsrWithoutProductOrDurationIsRefused()
		{
			var manager = CreateManager();
			// An empty product id fails with LoadFailed. A missing duration entry is refused too,
			// and afterwards only the built-in trial remains.
			var noProduct = Assert.Throws<ActivateTrialLicenseException>(() => manager.ActivateTrialLicense(TrialAsr("", 86400)));
			Assert.Equal(ActivationErrorMajor.LoadFailed, noProduct.ActivationError.MajorError);
			var noDuration = "<BrimerelTrialLicense><DataDictionary/><FulfillmentDictionary><Entry><Key>ProductId</Key><Value>XCALI-DEMO</Value></Entry></FulfillmentDictionary></BrimerelTrialLicense>";
			Assert.Throws<ActivateTrialLicenseException>(() => manager.ActivateTrialLicense(noDuration));
			Assert.Single(manager.GetAllProductLicenses(true));
		}

		[Fact]
		public void BestLicenseIsTheHighestTypeAndTemporaryOrPermanentRefusesTrials()
		{
			var manager = CreateManager();
			manager.ActivateTrialLicense(TrialAsr("XCALI-DEMO", 86400, DemoFeature));
			// Product ids match regardless of case, as the lower-case and mixed-case lookups show.
			Assert.Equal(ProductLicenseType.Trial, manager.GetProductLicense("xcali-demo").LicenseType);
			// GetTemporaryOrPermanentLicense throws when the product has only a trial, and for an
			// unknown product the message names the id.
			Assert.Throws<LicenseManagerException>(() => manager.GetTemporaryOrPermanentLicense("XCALI-DEMO"));
			var unknown = Assert.Throws<LicenseManagerException>(() => manager.GetTemporaryOrPermanentLicense("XCALI-NONE"));
			Assert.Contains("XCALI-NONE", unknown.Message);

			// Type 4 with an expiry five days ahead is returned by GetTemporaryOrPermanentLicense.
			// A later permanent record outranks it and has no ExpirationDate. The trial, temporary
			// and permanent records are then all listed.
			AddRecord("FID-TEMP", 4, "XCALI-DEMO", DateTime.Now.AddDays(5).ToString("yyyy-MM-dd HH:mm:ss"), DemoFeature);
			Assert.Equal("FID-TEMP", manager.GetTemporaryOrPermanentLicense("XCALI-DEMO").FulfillmentId);
			AddRecord("FID-PERM", 4, "XCALI-DEMO", "permanent", DemoFeature);
			var best = manager.GetProductLicense("XCALI-DEMO");
			Assert.Equal(ProductLicenseType.Permanent, best.LicenseType);
			Assert.Null(best.ExpirationDate);
			Assert.Equal(3, manager.GetProductLicenses("Xcali-Demo", false).Length);
		}

		[Fact]
		public void InvalidRecordsAreOnlyInTheFullList()
		{
			var manager = CreateManager();
			// A zero duration gives a trial that is already expired yet still FullyTrusted, so it
			// is left out of the valid list only for expiry. Changing field 8 of a record to
			// another host drops TrustHost and leaves TrustRestore | TrustTime.
			manager.ActivateTrialLicense(TrialAsr("XCALI-EXPIRED", 0, DemoFeature));
			AddRecord("FID-FOREIGN", 4, "XCALI-FOREIGN", "permanent", DemoFeature);
			EditRecord("FID-FOREIGN", 8, "another-host");

			Assert.Equal(new[] { "XCALI-BRIMEREL" }, manager.GetAllProductLicenses(false).Select(l => l.ProductId));
			var all = manager.GetAllProductLicenses(true);
			Assert.Equal(TrustFlags.FullyTrusted, all.Single(l => l.ProductId == "XCALI-EXPIRED").TrustFlags);
			Assert.Equal(TrustFlags.TrustRestore | TrustFlags.TrustTime, all.Single(l => l.ProductId == "XCALI-FOREIGN").TrustFlags);
			Assert.Empty(manager.GetProductLicenses("XCALI-EXPIRED", false));

			// The clock set back: the storage has seen a later time than now.
			var future = DateTimeOffset.UtcNow.AddDays(2).ToUnixTimeSeconds();
			// Rewriting the stored time to two days ahead makes every licence invalid. The
			// built-in trial then loses TrustTime and shows zero remaining days.
			File.WriteAllLines(StoragePath, File.ReadAllLines(StoragePath).Select(l => l.StartsWith("time\t") ? "time\t" + future : l).ToArray());
			Assert.Empty(manager.GetAllProductLicenses(false));
			var untimed = manager.GetAllProductLicenses(true).Single(l => l.ProductId == "XCALI-BRIMEREL");
			Assert.Equal(TrustFlags.TrustRestore | TrustFlags.TrustHost, untimed.TrustFlags);
			Assert.Equal(0, untimed.RemainingDays);
		}

		[Fact]
		public void ActivationServiceStaysWhileAnotherProductUsesIt()
		{
			// A registry file naming another product keeps the service: install and uninstall
			// leave the file as it was and log nothing. With no file, install and uninstall each
			// log one message, and the file is gone afterwards.
			File.WriteAllText("ActivationService.registry", "Other\tProduct\n");
			BrimerelActivationService.Install(Logger);
			BrimerelActivationService.UnInstall(Logger);
			Assert.Equal("Other\tProduct\n", File.ReadAllText("ActivationService.registry"));
			Assert.Empty(Logger.Messages);

			File.Delete("ActivationService.registry");
			BrimerelActivationService.Install(Logger);
			BrimerelActivationService.UnInstall(Logger);
			Assert.False(File.Exists("ActivationService.registry"));
			Assert.Equal(new[] { "Information: Activation Service Installation: There was not a driver on the system so the new one was installed.",
				"Information: Activation Service UnInstallation: The installed driver has been successfully removed from the system." }, Logger.Messages);
		}

		[Fact]
		public void InternetCheckAnswers()
		{
			// The expected answer is whether the kernel routing table, after its header line, has
			// a row whose second tab-separated column is the 00000000 default destination.
			var hasDefaultRoute = File.ReadLines("/proc/net/route").Skip(1).Any(l => l.Split('\t')[1] == "00000000");
			Assert.Equal(hasDefaultRoute, CreateManager().IsInternetAvailable());
		}
	}
}
