using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrimerelFisher.Licensing.Tests
{
	/// <summary>
	/// Runs a test in its own empty current folder, where the stand-ins keep their files, and
	/// creates managers the way a caller does.
	/// </summary>
	public abstract class TestFolder : IDisposable
	{
		private readonly string _previousFolder = Environment.CurrentDirectory;
		private readonly List<ILicenseManager> _managers = new List<ILicenseManager>();

		protected TestFolder()
		{
			Folder = Path.Combine(Path.GetTempPath(), "licensing-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			Environment.CurrentDirectory = Folder;
		}

		protected string Folder { get; }

		protected RecordingLogger Logger { get; } = new RecordingLogger();

		protected string StoragePath => Path.Combine(Folder, "BrimerelTrustedStorage.txt");

		protected ILicenseManager CreateManager(LicenseServerCommunicationOptions options = null)
		{
			var manager = new LicenseManagerFactory().CreateLicenseManager(options ?? new LicenseServerCommunicationOptions(), Logger);
			_managers.Add(manager);
			return manager;
		}

		protected static string TrialAsr(string productId, long durationSeconds, params string[] featureLines)
		{
			var features = string.Concat(Array.ConvertAll(featureLines, f => "<Entry><Key>FeatureLine</Key><Value>" + f + "</Value></Entry>"));
			return "<BrimerelTrialLicense><DataDictionary><Entry><Key>PUBLISHER_DEFINED_DURATION</Key><Value>" + durationSeconds
				+ "</Value></Entry></DataDictionary><FulfillmentDictionary><Entry><Key>ProductId</Key><Value>" + productId
				+ "</Value></Entry>" + features + "</FulfillmentDictionary></BrimerelTrialLicense>";
		}

		public void Dispose()
		{
			foreach (var manager in _managers)
				manager.Dispose();
			Environment.CurrentDirectory = _previousFolder;
			Directory.Delete(Folder, true);
		}
	}

	public class RecordingLogger : ILoggerFacade
	{
		public List<string> Messages { get; } = new List<string>();

		public bool IsEnabled(LogCategory category) => true;

		public void Log(string message, LogCategory category) => Messages.Add(category + ": " + message);
	}
}
