/*
 * Checks rules of the library that run without the native module: how trial licence XML is parsed,
 * how logger extension methods defer and format messages, and how FlexNetException builds its
 * message from an error enum value.
 */
using System;
using System.Collections.Generic;
using BrimerelFisher.Licensing.FlexNet;
using Xunit;

namespace BrimerelFisher.Licensing.Tests
{
	/// <summary>
	/// Rules of the library that need no native module.
	/// </summary>
	public class ManagedRuleTests
	{
		[Fact]
		public void TrialLicenseInfoReadsDurationAndProductAndRefusesIncompleteXml()
		{
			// The namespace prefix does not stop the entries being found. The duration value of
			// 86400 seconds reads as exactly one day.
			var info = TrialLicenseInfo.Parse("<a:BrimerelTrialLicense xmlns:a='urn:x'><a:DataDictionary><a:Entry><a:Key>PUBLISHER_DEFINED_DURATION</a:Key><a:Value>86400</a:Value></a:Entry></a:DataDictionary>"
				+ "<a:FulfillmentDictionary><a:Entry><a:Key>ProductId</a:Key><a:Value>XCALI-DEMO</a:Value></a:Entry></a:FulfillmentDictionary></a:BrimerelTrialLicense>");
			Assert.Equal(TimeSpan.FromDays(1), info.TrialDuration);
			Assert.Equal("XCALI-DEMO", info.ProductId);

			// A missing DataDictionary or FulfillmentDictionary gives ArgumentException. A
			// duration that is not a number gives FormatException instead.
			Assert.Throws<ArgumentException>(() => TrialLicenseInfo.Parse("<T><FulfillmentDictionary/></T>"));
			Assert.Throws<ArgumentException>(() => TrialLicenseInfo.Parse("<T><DataDictionary/></T>"));
			Assert.Throws<FormatException>(() => TrialLicenseInfo.Parse(
				"<T><DataDictionary><Entry><Key>PUBLISHER_DEFINED_DURATION</Key><Value>thirty days</Value></Entry></DataDictionary><FulfillmentDictionary/></T>"));
		}

		private class SwitchableLogger : ILoggerFacade
		{
			public bool Enabled;
			public readonly List<string> Messages = new List<string>();
			public bool IsEnabled(LogCategory category) => Enabled;
			public void Log(string message, LogCategory category) => Messages.Add(message);
		}

		[Fact]
		public void LoggerExtensionsDelayMessagesAndFormatOnlyWithArguments()
		{
			var logger = new SwitchableLogger();
			// While the logger is disabled, the message factory is never invoked; if it were, the
			// test would throw.
			logger.LogDebug(() => throw new InvalidOperationException("must not run"));
			Assert.Empty(logger.Messages);

			logger.Enabled = true;
			logger.LogWarning(() => "built late");
			// With no arguments the text is not passed through formatting, so the braces survive.
			// With one argument, {0} is replaced.
			logger.LogInformation("{0} stays as written");
			logger.LogInformation("{0} is formatted", "it");
			Assert.Equal(new[] { "built late", "{0} stays as written", "it is formatted" }, logger.Messages);
		}

		[Fact]
		public void FlexNetExceptionTakesItsMessageFromTheEnum()
		{
			Assert.Equal("Routine failed", new FlexNetException(ReturnValue.Failed).Message);
			// A value with no enum member falls back to a generic message that carries the number,
			// and EnumValue keeps the raw value.
			var unknown = new FlexNetException((ReturnValue)99);
			Assert.Equal("An unhandled error has occurred (99)", unknown.Message);
			Assert.Equal((ReturnValue)99, unknown.EnumValue);
			// The native library reports an invalid fulfillment record XML as 51208.
			Assert.Equal("Invalid fulfillment record XML.", new FlexNetException((TransactionError)51208).Message);
		}
	}
}
