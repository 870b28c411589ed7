using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using BrimerelFisher.Licensing.Properties;

namespace BrimerelFisher.Licensing
{
	/// <summary>
	/// Holds the trial length and product id read from one trial license XML document. Both are set
	/// once, in the constructor.
	/// </summary>
	public class TrialLicenseInfo
	{
		public TimeSpan TrialDuration { get; private set; }
		public String ProductId { get; private set; }

		#region XML Related

		/// <summary>
		/// Tidies XML document to remove namespaces to ease working with element names.
		/// </summary>
		/// <param name="rootElement">The root element.</param>
		/// <returns>The root element with all namespaces stripped.</returns>
		private static XElement StripNamespaces(XElement rootElement)
		{
			// A document with no root element gives a null root here. Returning null lets the
			// caller report it as an ArgumentException.
			if (rootElement == null)
			{
				return null;
			}

			// This renames elements in place, so the caller's document is changed as well as the
			// element that is returned.
			foreach (XElement e in rootElement.DescendantsAndSelf())
			{
				if (e.Name.Namespace != XNamespace.None)
				{
					e.Name = XNamespace.None.GetName(e.Name.LocalName);
				}

				// Attributes are rebuilt only when a namespace declaration or a namespaced
				// attribute is present. Elements without them keep their attributes as they are.
				if (e.Attributes().Any(attribute => attribute.IsNamespaceDeclaration || (attribute.Name.Namespace != XNamespace.None && attribute.Name.Namespace != XNamespace.Xml)))
				{
					// Namespace declarations are dropped, and prefixed attributes are re-created
					// with no namespace. Attributes in the xml namespace, such as xml:lang, keep
					// their names.
					var attributes = e.Attributes().Where(attribute => !attribute.IsNamespaceDeclaration).Select(attribute => (attribute.Name.Namespace != XNamespace.None && attribute.Name.Namespace != XNamespace.Xml) ? new XAttribute(XNamespace.None.GetName(attribute.Name.LocalName), attribute.Value) : attribute);
					e.ReplaceAttributes(attributes);
				}
			}
			return rootElement;
		}

		/// <summary>
		///   Gets a dictionary entry value.
		/// </summary>
		/// <param name="dictionaryElement">The dictionary element to search for <paramref name="key"/>.</param>
		/// <param name="key">The key.</param>
		/// <returns>The value of the dictionary entry indicated by <paramref name="key"/>.</returns>
		private static String GetDictionaryValue(XElement dictionaryElement, String key)
		{
			Requires.NotNull(dictionaryElement, "dictionaryElement");

			// Descendants searches the whole subtree, not just direct children, so nested Entry
			// elements also match.
			IEnumerable<XElement> entries = dictionaryElement.Descendants("Entry");
			// When several entries share a key, the first in document order wins. An entry with no
			// Key element is skipped.
			XElement entryElement = entries.FirstOrDefault(e =>
						{
							XElement keyElement = e.Element("Key");
							return keyElement != null && keyElement.Value == key;
						});

			if (entryElement != null)
			{
				XElement valueElement = entryElement.Element("Value");
				if (valueElement != null)
				{
					return valueElement.Value;
				}
			}

			// Null means either no entry has the key, or the matching entry has no Value element.
			return null;
		}

		/// <summary>
		///   Parses the specified Trial License XML.
		/// </summary>
		/// <param name="trialLicenseXml">The trial license XML document.</param>
		/// <returns>Trial License Information.</returns>
		public static TrialLicenseInfo Parse(String trialLicenseXml)
		{
			// Malformed XML makes XDocument.Parse throw before any license field is read.
			return new TrialLicenseInfo(trialLicenseXml);
		}

		/// <summary>
		/// <see cref="TrialLicenseInfo"/> constructor that wraps a parsed trial license XML document.
		/// </summary>
		/// <param name="trialLicenseXmlDocument">The XML document returned from the utility library.</param>
		private TrialLicenseInfo(XDocument trialLicenseXmlDocument)
		{
			Requires.NotNull(trialLicenseXmlDocument, "trialLicenseXmlDocument");

			// Namespaces are stripped first so that the plain names "DataDictionary" and
			// "FulfillmentDictionary" match, whatever namespace the document uses.
			XElement trialLicenseRootElement = StripNamespaces(trialLicenseXmlDocument.Root);
			if (trialLicenseRootElement == null)
			{
				throw new ArgumentException(Resources.NoTrialLicenseRootElementMessage, "trialLicenseXmlDocument");
			}

			// DataDictionary must be a direct child of the root.
			XElement trialLicenseDataDictionaryElement = trialLicenseRootElement.Elements().FirstOrDefault(e => e.Name.LocalName == "DataDictionary");
			// FulfillmentDictionary may sit at any depth below the root, and the first one found
			// is used.
			XElement trialLicenseFulfillmentDictionaryElement = trialLicenseRootElement.Descendants("FulfillmentDictionary").FirstOrDefault();
			// Both dictionaries must be present, even though either key inside them may be
			// missing.
			if (trialLicenseDataDictionaryElement == null || trialLicenseFulfillmentDictionaryElement == null)
			{
				throw new ArgumentException(Resources.InvalidTrialLicenseXmlMessage, "trialLicenseXmlDocument");
			}

			// A missing duration is read as zero seconds.
			String trialDurationValue = GetDictionaryValue(trialLicenseDataDictionaryElement, "PUBLISHER_DEFINED_DURATION") ?? "0";
			// The value is a count of seconds. For example, "86400" becomes a one-day TimeSpan.
			// Text that is not a number makes Double.Parse throw a FormatException.
			TrialDuration = TimeSpan.FromSeconds(Double.Parse(trialDurationValue));

			// ProductId is null when the fulfillment dictionary has no ProductId entry.
			ProductId = GetDictionaryValue(trialLicenseFulfillmentDictionaryElement, "ProductId");
		}

		/// <summary>
		/// <see cref="TrialLicenseInfo"/> constructor that wraps an XML document.
		/// </summary>
		/// <param name="trialLicenseXml">The XML document returned from the utility library.</param>
		private TrialLicenseInfo(String trialLicenseXml)
			: this(XDocument.Parse(trialLicenseXml))
		{
		}
		#endregion
	}
}
