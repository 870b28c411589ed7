using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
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

		/// <summary>
		/// Writes a fulfilment record into the stand-in's trusted storage, as a licence server grant
		/// would leave it there.
		/// </summary>
		protected void AddRecord(string fulfillmentId, uint fulfillmentType, string productId, string expiry, params string[] featureLines)
		{
			var fields = new[] { "record", fulfillmentId, fulfillmentType.ToString(), productId, "", "", expiry, "0", Dns.GetHostName() };
			File.AppendAllText(StoragePath, string.Join("\t", fields.Concat(featureLines)) + "\n");
		}

		/// <summary>
		/// Rewrites the record of a fulfilment id in the trusted storage: field 8 is the host.
		/// </summary>
		protected void EditRecord(string fulfillmentId, int field, string value)
		{
			var lines = File.ReadAllLines(StoragePath).Select(line =>
			{
				var fields = line.Split('\t');
				if (fields[0] == "record" && fields[1] == fulfillmentId)
					fields[field] = value;
				return string.Join("\t", fields);
			});
			File.WriteAllLines(StoragePath, lines.ToArray());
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
