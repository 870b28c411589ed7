using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrimerelFisher.Licensing.FlexNet
{
    /// <summary>
    /// Provides access to a FlexNet product license specification.
    /// </summary>
    internal class ProductLicenseSpecification : FlexObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProductLicenseSpecification"/> class.
        /// </summary>
        /// <param name="appLibrary">An instance of <see cref="CommonLibrary"/> that represents the application library.</param>
        /// <param name="handle">The product license specification handle.</param>
        public ProductLicenseSpecification(CommonLibrary appLibrary, IntPtr handle)
            : base(appLibrary, null)
        {
            // The handle comes from the caller and is used as is; every getter below passes it to
            // the native library.
            SetHandle(handle);
        }

        /// <summary>
        /// Gets the fulfillment ID.
        /// </summary>
        /// <returns>The fulfillment ID.</returns>
        public string GetFulfillmentId()
        {
            var result = flxActCommonProdLicSpcFulfillmentIdGet(Handle);

            // The returned string may be empty; unlike GetProductId, empty is not turned into null
            // here.
            return Marshal.PtrToStringAnsi(result);
        }

        /// <summary>
        /// Gets the feature lines associated with the product license.
        /// </summary>
        /// <returns>A string containing the feature lines associated with the product license.</returns>
        public string GetFeatureLines()
        {
            var result = flxActCommonProdLicSpcFeatureLineGet(Handle);

            return Marshal.PtrToStringAnsi(result);
        }

        /// <summary>
        /// Gets the trust flags.
        /// </summary>
        /// <returns>The trust flags of the product license.</returns>
        public TrustFlags GetTrustFlags()
        {
            var value = flxActCommonProdLicSpcTrustFlagsGet(Handle);

            // The raw native value is cast without range checks, so bits with no named TrustFlags
            // member pass through.
            return (TrustFlags)value;
        }

        /// <summary>
        /// Gets the type of the fulfillment.
        /// </summary>
        /// <returns>The type of the fulfillment.</returns>
        public FulfillmentType GetFulfillmentType()
        {
            var value = flxActCommonProdLicSpcFulfillmentTypeGet(Handle);

            // The raw value is cast without validation; ToString maps values above
            // PublisherOverdraftActivation to Unknown before display.
            return (FulfillmentType)value;
        }

        /// <summary>
        /// Gets the ID of the product.
        /// </summary>
        /// <returns>The ID of the product.</returns>
        public string GetProductId()
        {
            var result = flxActCommonProdLicSpcProductIdGet(Handle);
            var productId = Marshal.PtrToStringAnsi(result);

            // An empty product id is returned as null, so callers only need to test for null.
            if (string.IsNullOrEmpty(productId))
            {
                return null;
            }

            return productId;
        }

        /// <summary>
        /// Gets the id of the entitlement.
        /// </summary>
        /// <returns>The id of the entitlement.</returns>
        public string GetEntitlementId()
        {
            var result = flxActCommonProdLicSpcEntitlementIdGet(Handle);

            return Marshal.PtrToStringAnsi(result);
        }

        /// <summary>
        /// Gets the id of the suite.
        /// </summary>
        /// <returns>The id of the suite.</returns>
        public string GetSuiteId()
        {
            var result = flxActCommonProdLicSpcSuiteIdGet(Handle);

            return Marshal.PtrToStringAnsi(result);
        }

        /// <summary>
        /// Gets the expiration date.
        /// </summary>
        /// <returns>Returns <see cref="DateTime"/> if successful; otherwise, <c>null</c>.</returns>
        public DateTime? GetExpirationDate()
        {
            var result = flxActCommonProdLicSpcExpDateGet(Handle);
            var expiration = Marshal.PtrToStringAnsi(result);

            // The literal "permanent" means no expiry and maps to null, as does an empty string.
            // IsPermanent tells these two cases apart.
            if (string.IsNullOrEmpty(expiration) || expiration == "permanent")
            {
                return null;
            }

            // The date is parsed with fixed en-US formatting, without user overrides, so month
            // names and field order read the same under any current culture. Text that
            // DateTime.Parse cannot read throws FormatException.
            var dateTimeFormat = new System.Globalization.CultureInfo("en-US", false).DateTimeFormat;

            return DateTime.Parse(expiration, dateTimeFormat);
        }

        /// <summary>
        /// Determines whether the product license is permanent.
        /// </summary>
        /// <returns>Returns <c>true</c> it the product license is permanent; otherwise, <c>false</c>.</returns>
        public bool IsPermanent()
        {
            var result = flxActCommonProdLicSpcExpDateGet(Handle);
            var expiration = Marshal.PtrToStringAnsi(result);

            // True only for an exact, case-sensitive match of "permanent"; an empty or dated
            // expiry gives false.
            return !string.IsNullOrEmpty(expiration) && expiration == "permanent";
        }

        /// <summary>
        /// Determines whether the product license is disabled.
        /// </summary>
        /// <returns>Returns <c>true</c> it the product license is disabled; otherwise, <c>false</c>.</returns>
        public bool IsDisabled()
        {
            var disabled = (uint)flxActCommonProdLicSpcIsDisabled(Handle);

            // Only the exact value 1 counts as disabled; zero and any other value read as enabled.
            return disabled == 1u;
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Builds a multi-line diagnostic dump. Most getters are called twice per field, once
            // for the empty test and once for the value, so each field costs two native calls.
            var sb = new StringBuilder();
            sb.AppendLine("----------------------------------------------------------------------------------------------------------------------------------------");

            var tf = GetTrustFlags();

            sb.Append("Trust Flags: ");

            if (tf == TrustFlags.FullyTrusted)
            {
                sb.AppendLine("FULLY TRUSTED");
            }
            else
            {
                bool isFirstFlag = true;

                sb.Append("**BROKEN**");

                // A trust flag is listed when its bit is cleared, so the list names the trust
                // checks that did not pass.
                if ((tf & TrustFlags.TrustRestore) != TrustFlags.TrustRestore)
                {
                    sb.Append("RESTORE");

                    isFirstFlag = false;
                }

                if ((tf & TrustFlags.TrustHost) != TrustFlags.TrustHost)
                {
                    if (!isFirstFlag)
                    {
                        sb.Append(", ");
                    }

                    sb.Append("HOST");

                    isFirstFlag = false;
                }

                if ((tf & TrustFlags.TrustTime) != TrustFlags.TrustTime)
                {
                    if (!isFirstFlag)
                    {
                        sb.Append(", ");
                    }

                    sb.Append("TIME");

                    isFirstFlag = false;
                }

                sb.AppendLine();
            }

            var ft = GetFulfillmentType();

            // Values beyond the last known member are shown as Unknown so the message converter
            // always gets a named value.
            if (ft > FulfillmentType.PublisherOverdraftActivation)
            {
                ft = FulfillmentType.Unknown;
            }

            sb.AppendLine("Fulfillment Type: " + EnumToMessageConverter.ToMessage(ft, false).ToUpper());

            sb.AppendLine("Status: " + (IsDisabled() ? "**DISABLED**" : "ENABLED"));

            sb.AppendLine("Fulfillment ID: " + (!string.IsNullOrEmpty(GetFulfillmentId()) ? GetFulfillmentId() : "NONE"));
            sb.AppendLine("Entitlement ID: " + (!string.IsNullOrEmpty(GetEntitlementId()) ? GetEntitlementId() : "NONE"));
            sb.AppendLine("Product ID: " + (!string.IsNullOrEmpty(GetProductId()) ? GetProductId() : "NONE"));
            sb.AppendLine("Suite ID: " + (!string.IsNullOrEmpty(GetSuiteId()) ? GetSuiteId() : "NONE"));

            sb.Append("Expiration date: ");

            if (IsPermanent())
            {
                sb.AppendLine("PERMANENT");
            }
            else
            {
                // Uses the same parse as GetExpirationDate, so a date the parser cannot read
                // throws here as well.
                sb.AppendLine(GetExpirationDate().HasValue ? GetExpirationDate().Value.ToString("dd-MMM-yyyy") : "NONE");
            }

            sb.AppendLine("Feature line(s):");
            sb.AppendLine(!string.IsNullOrEmpty(GetFeatureLines()) ? GetFeatureLines() : "NONE");
            sb.AppendLine("----------------------------------------------------------------------------------------------------------------------------------------");

            return sb.ToString();
        }

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "flxActCommonProdLicSpcFeatureLineGet")]
        static extern IntPtr flxActCommonProdLicSpcFeatureLineGet(IntPtr prodLicenseSpecHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "flxActCommonProdLicSpcFulfillmentIdGet")]
        static extern IntPtr flxActCommonProdLicSpcFulfillmentIdGet(IntPtr prodLicenseSpecHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "flxActCommonProdLicSpcTrustFlagsGet")]
        static extern uint flxActCommonProdLicSpcTrustFlagsGet(IntPtr prodLicenseSpecHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "flxActCommonProdLicSpcFulfillmentTypeGet")]
        static extern uint flxActCommonProdLicSpcFulfillmentTypeGet(IntPtr prodLicenseSpecHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "flxActCommonProdLicSpcProductIdGet")]
        static extern IntPtr flxActCommonProdLicSpcProductIdGet(IntPtr prodLicenseSpecHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "flxActCommonProdLicSpcEntitlementIdGet")]
        static extern IntPtr flxActCommonProdLicSpcEntitlementIdGet(IntPtr prodLicenseSpecHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "flxActCommonProdLicSpcSuiteIdGet")]
        static extern IntPtr flxActCommonProdLicSpcSuiteIdGet(IntPtr prodLicenseSpecHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "flxActCommonProdLicSpcExpDateGet")]
        static extern IntPtr flxActCommonProdLicSpcExpDateGet(IntPtr prodLicenseSpecHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "flxActCommonProdLicSpcIsDisabled")]
        static extern uint flxActCommonProdLicSpcIsDisabled(IntPtr prodLicenseSpecHandle);
    }
}
