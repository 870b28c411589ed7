using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BrimerelFisher.Licensing.FlexNet;

namespace BrimerelFisher.Licensing
{
    /// <summary>
    /// Provides a way for retrieving product license data. License data typically corresponds
    /// to licenses recorded on license files.
    /// </summary>
    /// <serviceBehavior available="partial">
    /// <para>
    /// Not all the data associated to a license is always available occasionally depending
    /// on the activated license file type.
    /// </para>
    /// </serviceBehavior>
    public sealed class ProductLicense : IEquatable<ProductLicense>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProductLicense"/> class.
        /// </summary>
        /// <param name="productLicenseSpecification">The product license specification handler.</param>
        internal ProductLicense(ProductLicenseSpecification productLicenseSpecification)
        {
            // The native fields are copied once here, so later changes on the specification are
            // not seen by this object.
            Requires.NotNull(productLicenseSpecification, "productLicenseSpecification");

            ProductId = productLicenseSpecification.GetProductId();
            // Computed from the specification before the other fields are set; it makes its own
            // native calls.
            LicenseType = GetProductLicenseType(productLicenseSpecification);
            FulfillmentId = productLicenseSpecification.GetFulfillmentId();
            FulfillmentType = productLicenseSpecification.GetFulfillmentType();
            EntitlementId = productLicenseSpecification.GetEntitlementId();
            ExpirationDate = productLicenseSpecification.GetExpirationDate();
            TrustFlags = productLicenseSpecification.GetTrustFlags();
            SuiteId = productLicenseSpecification.GetSuiteId();

            var featuresLines = productLicenseSpecification.GetFeatureLines();

            Features = ParseFeatureLines(featuresLines);
            // Must run last: it reads Features, ExpirationDate and TrustFlags, which are set
            // above.
            UpdateTrustFlags();
        }

        /// <summary>
        /// Gets a value indicating how this product license is enabled.
        /// </summary>
        /// <value>
        /// A <see cref="ProductLicenseType"/> value.
        /// </value>
        public ProductLicenseType LicenseType { get; private set; }

        /// <summary>
        /// Gets the product identifier.
        /// </summary>
        /// <value>
        /// The product identifier; otherwise <see langword="null"/>.
        /// </value>
        public string ProductId { get; private set; }

        /// <summary>
        /// Gets the fulfillment identifier.
        /// </summary>
        /// <value>
        /// The fulfillment identifier.
        /// </value>
        public string FulfillmentId { get; private set; }

        /// <summary>
        /// Gets the fulfillment type, indicating the procedure used to procure this license.
        /// </summary>
        /// <value>
        /// A <see cref="FulfillmentType"/> value.
        /// </value>
        public FulfillmentType FulfillmentType { get; private set; }

        /// <summary>
        /// Gets the entitlement identifier.
        /// </summary>
        /// <value>
        /// A <see cref="String"/> value.
        /// </value>
        public string EntitlementId { get; private set; }

        /// <summary>
        /// Gets the date on which this product license expires; otherwise <see langword="null"/> if this
        /// product license is permanent.
        /// </summary>
        /// <value>
        /// A <see cref="DateTime"/> value or <see langword="null"/> if this license is permanent.
        /// </value>
        /// <serviceBehavior available="limited">
        /// This property is <see langword="null"/> if this license is permanently enabled.
        /// </serviceBehavior>
        public DateTime? ExpirationDate { get; private set; }

        /// <summary>
        /// Gets the trust flags.
        /// </summary>
        /// <value>
        /// A <see cref="TrustFlags"/> value containing the trust flags associated to this license.
        /// </value>
        public TrustFlags TrustFlags { get; private set; }

        /// <summary>
        /// Gets the suite identifier to which this product license belongs to.
        /// </summary>
        /// <value>
        /// A <c>string</c> value containing the suite identifier; otherwise <see langword="null"/>.
        /// </value>
        public string SuiteId { get; private set; }

        /// <summary>
        /// Gets the remaining days not over this license has expired.
        /// </summary>
        public int RemainingDays
        {
            // Days are counted only for a dated license whose time-trust bit is set; otherwise 0.
            // Example: an expiry ten days after today gives 10, a past expiry gives 0, and part
            // days are cut off by the int cast.
            get
            {
                var expirationDate = ExpirationDate;

                if (expirationDate.HasValue && (TrustFlags & TrustFlags.TrustTime) != 0)
                {
                    var dayDifference = expirationDate.Value - DateTime.Now.Date;

                    return Math.Max(0, (int)dayDifference.TotalDays);
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets the product licensed features.
        /// </summary>
        /// <value>
        /// An array of <see cref="ProductFeature"/> that holds all the product features for this license.
        /// </value>
        public ProductFeature[] Features { get; private set; }

        /// <summary>
        /// Backslash line continuations are joined into one line and tabs become spaces, so each
        /// feature ends up on a single line. Example: "INCREMENT f1 vendor 1.0 permanent
        /// \&lt;newline&gt;  HOSTID=ANY" becomes one line with Type INCREMENT, Name f1, Version
        /// 1.0.
        /// </summary>
        private static ProductFeature[] ParseFeatureLines(string featureLines)
        {
            featureLines = featureLines
                .Replace("\\\r\n", " ")
                .Replace("\\\n\r", " ")
                .Replace("\\\n", " ")
                .Replace('\t', ' ')
                .Trim('\n', '\r', '\t', ' ');

            var lines = featureLines.Split('\n');

            // Needs a type, name, issuer and numeric version, plus at least one more character
            // after the version; a line with nothing after the version does not match.
            Regex productNameRegex = new Regex(@"(?<Type>\S+)\s+(?<Name>\S+)\s+(?<Issuer>\S+)\s+(?<Version>[0-9.]+).+");
            var features = new List<ProductFeature>();
            MatchCollection matches;
            Match match;
            string type;
            string name;
            string version;
            FeatureType featureType;

            foreach (var line in lines)
            {
                matches = productNameRegex.Matches(line);

                // Lines that do not match, such as blank lines or comments, are skipped and add no
                // feature.
                if (matches.Count == 0 || !matches[0].Success)
                {
                    continue;
                }

                match = matches[0];
                type = GetGroupValue(match, "Type");
                name = GetGroupValue(match, "Name");
                version = GetGroupValue(match, "Version");
                // If the type text names no FeatureType member, TryParse leaves the default value,
                // and the feature is still added.
                Enum.TryParse(type, true, out featureType);

                features.Add(new ProductFeature(featureType, name, version));
            }

            return features.ToArray();
        }

        private static ProductLicenseType GetProductLicenseType(ProductLicenseSpecification productLicenseSpecification)
        {
            // Precedence: Disabled wins over Trial, and Trial wins over the expiry test; any other
            // license is Temporary when it has an expiry date and Permanent when it has none.
            if (productLicenseSpecification.IsDisabled())
            {
                return ProductLicenseType.Disabled;
            }

            var fulfillmentType = productLicenseSpecification.GetFulfillmentType();

            if (fulfillmentType == BrimerelFisher.Licensing.FlexNet.FulfillmentType.Trial)
            {
                return ProductLicenseType.Trial;
            }

            return productLicenseSpecification.GetExpirationDate() != null ? ProductLicenseType.Temporary : ProductLicenseType.Permanent;
        }

        private static string GetGroupValue(Match match, string groupName)
        {
            var group = match.Groups[groupName];

            // A missing or unmatched group gives null, not an empty string.
            if (group != null && group.Success)
            {
                return group.Value;
            }

            return null;
        }

        /// <summary>
        /// Updates these license features to reflect its current trust level.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This operation should be called whenever there is a suspicion on license tampering.
        /// Usually when a feature has been successfully used or can be examined this method
        /// will be called, so the trust level of the license will be updated.
        /// </para>
        /// </remarks>
        private void UpdateTrustFlags()
        {
            // Verify expiration dates
            if (this.Features == null || this.Features.Length == 0
                || !this.ExpirationDate.HasValue
                || (this.TrustFlags & TrustFlags.TrustTime) == 0)
            {
                // Nothing to do without features, without an expiry date, or when the time-trust
                // bit is already clear.
                return;
            }

            // Execute least check-out operation on the first feature
            var feature = this.Features[0];
            // Only the first feature is checked out. The feature is checked in only when the
            // checkout succeeds.
            var result = BrimerelFisher.Licensing.FlexNet.Feature.CheckOut(feature.Name, feature.Version, 100);

            // Feature check-out succeed
            if (result == ReturnValue.Success)
            {
                feature.CheckIn();
            }
        }

        /// <summary>
        /// Determines whether this instance and a specified object, which must also be a
        /// <see cref="ProductLicense"/> object, have the same value.
        /// </summary>
        /// <param name="other">A null reference (Nothing in Visual Basic) or a string to compare to this instance.</param>
        /// <returns>
        /// <c>true</c> if <c>value</c> is a <see cref="ProductLicense"/> object
        /// and its value is the same as this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(ProductLicense other)
        {
            if (other == null)
            {
                return false;
            }

            // Equality compares the identity and status fields only; ExpirationDate and Features
            // are not part of it.
            return other.ProductId == this.ProductId
                && other.LicenseType == this.LicenseType
                && other.FulfillmentId == this.FulfillmentId
                && other.FulfillmentType == this.FulfillmentType
                && other.EntitlementId == this.EntitlementId
                && other.TrustFlags == this.TrustFlags
                && other.SuiteId == this.SuiteId;
        }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="obj">An object to compare with this object.</param>
        /// <returns>
        /// true if the current object is equal to the <paramref name="obj"/> parameter; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as ProductLicense);
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer that is the hash code for this instance.
        /// </returns>
        public override int GetHashCode()
        {
            // Only FulfillmentId is hashed. It is one of the fields Equals compares, so equal
            // instances hash the same.
            return this.FulfillmentId.GetHashCode();
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();

            sb.Append("Trust Flags: ");

            if (TrustFlags == TrustFlags.FullyTrusted)
            {
                sb.AppendLine("FULLY TRUSTED");
            }
            else
            {
                bool isFirstFlag = true;

                sb.Append("**BROKEN**");

                // As in the specification dump, a flag is listed when its bit is cleared.
                if ((TrustFlags & TrustFlags.TrustRestore) != TrustFlags.TrustRestore)
                {
                    sb.Append("RESTORE");

                    isFirstFlag = false;
                }

                if ((TrustFlags & TrustFlags.TrustHost) != TrustFlags.TrustHost)
                {
                    if (!isFirstFlag)
                    {
                        sb.Append(", ");
                    }

                    sb.Append("HOST");

                    isFirstFlag = false;
                }

                if ((TrustFlags & TrustFlags.TrustTime) != TrustFlags.TrustTime)
                {
                    if (!isFirstFlag)
                    {
                        sb.Append(", ");
                    }

                    sb.Append("TIME");
                }

                sb.AppendLine();
            }

            var ft = FulfillmentType;

            // Values beyond the last known fulfillment type are displayed as Unknown.
            if (ft > FulfillmentType.PublisherOverdraftActivation)
            {
                ft = FulfillmentType.Unknown;
            }

            sb.AppendLine("Fulfillment Type: " + EnumToMessageConverter.ToMessage(ft, false).ToUpper());
            sb.AppendLine("Status: " + (LicenseType == ProductLicenseType.Disabled ? "**DISABLED**" : "ENABLED"));
            sb.AppendLine("Fulfillment ID: " + (string.IsNullOrEmpty(FulfillmentId) ? "NONE" : FulfillmentId));
            sb.AppendLine("Entitlement ID: " + (string.IsNullOrEmpty(EntitlementId) ? "NONE" : EntitlementId));
            sb.AppendLine("Product ID: " + (string.IsNullOrEmpty(ProductId) ? "NONE" : ProductId));
            sb.AppendLine("Suite ID: " + (string.IsNullOrEmpty(SuiteId) ? "NONE" : SuiteId));
            sb.Append("Expiration date: ");

            // Only the Permanent type prints PERMANENT. A disabled or trial license without a date
            // prints NONE.
            if (LicenseType == ProductLicenseType.Permanent)
            {
                sb.AppendLine("PERMANENT");
            }
            else
            {
                sb.AppendLine(!ExpirationDate.HasValue ? "NONE" : string.Format("{0:dd-MMM-yyyy} ({1} days remaining)", ExpirationDate.Value, RemainingDays));
            }

            sb.AppendLine("Feature(s):");

            foreach (var f in Features)
            {
                sb.AppendLine(f.ToString());
            }

            return sb.ToString();
        }
    }
}
