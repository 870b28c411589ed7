/*
 * Trusted storage upkeep and feature check-out. The tests cover deleting a licence and dropping
 * damaged lines from the storage file, both on the next operation and on repair. They also cover
 * losing the built-in trial when repair finds an older product, and the limits on checking out
 * counted, uncounted, expired and unknown features.
 */
using System.IO;
using System.Linq;
using BrimerelFisher.Licensing.FlexNet;
using Xunit;

namespace BrimerelFisher.Licensing.Tests
{
	public class StorageAndFeatureTests : TestFolder
	{
		[Fact]
		public void DeletedLicenseIsGoneAndItsTrialStaysUsedUp()
		{
			var manager = CreateManager();
			manager.ActivateTrialLicense(TrialAsr("XCALI-DEMO", 86400));
			var trial = manager.GetProductLicense("XCALI-DEMO");

			// Deleting removes the licence, but the ASR still counts as used, so loading it again
			// is refused. Deleting the same licence twice throws.
			manager.DeleteLicense(trial);
			Assert.Empty(manager.GetProductLicenses("XCALI-DEMO", true));
			Assert.Throws<ActivateTrialLicenseException>(() => manager.ActivateTrialLicense(TrialAsr("XCALI-DEMO", 86400)));
			Assert.Throws<ProductLicenseSpecificationNotFoundException>(() => manager.DeleteLicense(trial));
		}

		[Fact]
		public void RepairDropsDamagedLinesAndKeepsTheBuiltInTrialForNewProducts()
		{
			var manager = CreateManager();
			manager.ActivateTrialLicense(TrialAsr("XCALI-DEMO", 86400));
			var builtIn = manager.GetProductLicense("XCALI-BRIMEREL");
			// A malformed record line is dropped by the next manager operation, here
			// GenerateActivationRequest, and again by RepairTrustedStorage, which keeps both
			// licences.
			File.AppendAllText(StoragePath, "record\tdamaged\n");
			Assert.Contains("XCALI-DEMO", manager.GenerateActivationRequest("XCALI-DEMO", "AC-1"));
			Assert.DoesNotContain("damaged", File.ReadAllText(StoragePath));

			File.AppendAllText(StoragePath, "record\tdamaged\n");
			manager.RepairTrustedStorage();
			Assert.DoesNotContain("damaged", File.ReadAllText(StoragePath));
			Assert.Equal(builtIn, manager.GetProductLicense("XCALI-BRIMEREL"));
			Assert.NotNull(manager.GetProductLicense("XCALI-DEMO"));
		}

		[Fact]
		public void RepairWithAnOlderProductDeletesTheBuiltInTrialForGood()
		{
			var manager = CreateManager();
			// With this trial present, repair logs that older licences exist, and the built-in
			// trial is not reinstalled: the failure is logged with Code=50021.
			manager.ActivateTrialLicense(TrialAsr("BRIMEREL-TEST", 86400));

			manager.RepairTrustedStorage();
			Assert.Null(manager.GetProductLicense("XCALI-BRIMEREL"));
			Assert.Contains(Logger.Messages, m => m.StartsWith("Information: Older licenses detected"));
			Assert.Contains(Logger.Messages, m => m.Contains("Unable to install XCALI-BRIMEREL license") && m.Contains("Code=50021"));
		}

		[Fact]
		public void FeaturesCheckOutWithinWhatValidLicensesOffer()
		{
			var manager = CreateManager();
			// The counted feature has two increments, 2 permanent plus 1 expiring in 2099, so 3
			// can be out at once.
			manager.ActivateTrialLicense(TrialAsr("XCALI-DEMO", 86400, "INCREMENT demo_feature brimerel 1.5 permanent uncounted",
				"INCREMENT counted brimerel 1.0 permanent 2", "INCREMENT counted brimerel 1.0 2099-01-01 1"));
			manager.ActivateTrialLicense(TrialAsr("XCALI-OLD", 0, "INCREMENT old_feature brimerel 1.0 permanent uncounted"));
			var features = manager.GetProductLicense("XCALI-DEMO").Features;

			// The uncounted feature accepts a count of 5. A check-in with nothing checked out
			// throws.
			features[0].CheckOut(5);
			features[0].CheckIn();
			Assert.Throws<ApiErrorException>(() => features[0].CheckIn());

			features[1].CheckOut(2);
			// With 2 already out, 2 more would make 4 of 3 and fails with ReturnValue.Failed,
			// while 1 more reaches exactly 3.
			Assert.Equal(ReturnValue.Failed, Assert.Throws<ApiErrorException>(() => features[1].CheckOut(2)).EnumValue);
			features[1].CheckOut(1);
			// One CheckIn releases all three held, as the following CheckOut(3) succeeds.
			features[1].CheckIn();
			features[1].CheckOut(3);
			features[1].CheckIn();

			// Version 1.6 is above the 1.5 offered, the expired XCALI-OLD trial's feature cannot
			// be used, and an unknown feature fails.
			Assert.Throws<ApiErrorException>(() => new ProductFeature(FeatureType.Increment, "demo_feature", "1.6").CheckOut());
			Assert.Throws<ApiErrorException>(() => manager.GetProductLicenses("XCALI-OLD", true).Single().Features[0].CheckOut());
			Assert.Throws<ApiErrorException>(() => new ProductFeature(FeatureType.Feature, "unknown", "1.0").CheckOut());
		}
	}
}
