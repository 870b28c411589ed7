/*
 * Wraps a native license-specification handle from the interop library and exposes the product
 * license specifications held in trusted storage. The constructor creates the native object,
 * stores its handle and fills it with valid entries. GetProductLicenseSpecifications refills it,
 * with or without invalid entries, then reads the product count and yields one
 * ProductLicenseSpecification per index. Each native call that reports failure through FlexFalse
 * or a zero handle becomes a typed exception carrying the library's last error description.
 * DeleteProductLicenseSpecification removes one entry through the same handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BrimerelFisher.Licensing.FlexNet
{
    internal class LicenseSpecification : FlexObject
    {
        #region Interop

        /// <summary>
        /// Every import uses the Cdecl convention with ANSI marshalling. Callers compare the uint
        /// results with CommonLibrary.FlexFalse to detect failure.
        /// </summary>
        [DllImport("BrimerelFisher.Licensing.Interop.dll", EntryPoint = "flxActCommonLicSpcCreate",
            CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint flxActCommonLicSpcCreate(IntPtr handle, out IntPtr licenseSpecHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", EntryPoint = "flxActCommonLicSpcDelete",
            CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void flxActCommonLicSpcDelete(IntPtr licenseSpecHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", EntryPoint = "flxActCommonLicSpcPopulateFromTS",
            CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint flxActCommonLicSpcPopulateFromTS(IntPtr licenseSpecHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", EntryPoint = "flxActCommonLicSpcPopulateAllFromTS",
            CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint flxActCommonLicSpcPopulateAllFromTS(IntPtr licenseSpecHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", EntryPoint = "flxActCommonLicSpcGetNumberProducts",
            CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint flxActCommonLicSpcGetNumberProducts(IntPtr licenseSpecHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", EntryPoint = "flxActCommonLicSpcGet",
            CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr flxActCommonLicSpcGet(IntPtr licenseSpecHandle, int index);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", EntryPoint = "flxActCommonLicSpcProductDelete",
            CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool flxActCommonLicSpcProductDelete(IntPtr licenseSpecHandle,
            IntPtr prodLicenseSpecHandle);

        #endregion Interop

        /// <summary>
        /// The native delete entry point is passed to the base constructor along with the library.
        /// The handle is set before population, so Handle refers to the new object when
        /// PopulateFromTrustedStorage runs.
        /// </summary>
        public LicenseSpecification(CommonLibrary appLibrary)
            : base(appLibrary, flxActCommonLicSpcDelete)
        {
            IntPtr handle;
            // A FlexFalse result means no native object was created, so the constructor throws
            // rather than storing an unusable handle.
            if (flxActCommonLicSpcCreate(CommonLibrary.Handle, out handle) == CommonLibrary.FlexFalse)
            {
                throw new CreateLicenseSpecException(CommonLibrary.GetLastErrorDescription());
            }
            SetHandle(handle);
            PopulateFromTrustedStorage();
        }

        private void PopulateFromTrustedStorage()
        {
            if (flxActCommonLicSpcPopulateFromTS(Handle) == CommonLibrary.FlexFalse)
            {
                throw new LicenseSpecPopulateFromTSException(CommonLibrary.GetLastErrorDescription());
            }
        }

        /// <summary>
        /// This is the variant chosen when callers also want invalid entries. The product count and
        /// index reads that follow see whatever this call loaded.
        /// </summary>
        private void PopulateAllFromTrustedStorage()
        {
            if (flxActCommonLicSpcPopulateAllFromTS(Handle) == CommonLibrary.FlexFalse)
            {
                throw new LicenseSpecPopulateAllFromTSException(CommonLibrary.GetLastErrorDescription());
            }
        }

        private uint GetNumberProducts()
        {
            return flxActCommonLicSpcGetNumberProducts(Handle);
        }

        private ProductLicenseSpecification GetProduct(int index)
        {
            IntPtr handle = flxActCommonLicSpcGet(Handle, index);
            // A zero pointer marks a failed lookup. Wrapping it would give a
            // ProductLicenseSpecification with no native object behind it.
            if (handle == IntPtr.Zero)
            {
                throw new LicenseSpecGetException(CommonLibrary.GetLastErrorDescription());
            }
            return new ProductLicenseSpecification(CommonLibrary, handle);
        }

        /// <summary>
        /// Because this is an iterator, nothing runs until the first MoveNext; only then is storage
        /// repopulated and the count read, once. For example, with includeInvalid false and three
        /// valid products the count is 3, and indices 0, 1 and 2 are fetched and yielded one at a
        /// time. A count of 0 yields nothing.
        /// </summary>
        public IEnumerable<ProductLicenseSpecification> GetProductLicenseSpecifications(bool includeInvalid)
        {
            if (includeInvalid)
            {
                PopulateAllFromTrustedStorage();
            }
            else
            {
                PopulateFromTrustedStorage();
            }

            uint count = GetNumberProducts();
            for (int i = 0; i < count; i++)
            {
                yield return GetProduct(i);
            }
        }

        public void DeleteProductLicenseSpecification(ProductLicenseSpecification productLicenseSpecification)
        {
            if (productLicenseSpecification == null)
            {
                throw new ArgumentNullException("productLicenseSpecification");
            }

            // The entry is identified by its own native handle. Callers in this document pass an
            // entry obtained from the same specification's enumeration.
            if (!flxActCommonLicSpcProductDelete(Handle, productLicenseSpecification.Handle))
            {
                throw new LicenseSpecGetException(CommonLibrary.GetLastErrorDescription());
            }
        }
    }

    /// <summary>
    /// Each of these four exception types has a parameterless constructor and one that takes the
    /// native error description as its message.
    /// </summary>
    public class CreateLicenseSpecException : Exception
    {
        public CreateLicenseSpecException()
        {
        }

        public CreateLicenseSpecException(string message) : base(message)
        {
        }
    }

    public class LicenseSpecPopulateFromTSException : Exception
    {
        public LicenseSpecPopulateFromTSException()
        {
        }

        public LicenseSpecPopulateFromTSException(string message) : base(message)
        {
        }
    }

    public class LicenseSpecPopulateAllFromTSException : Exception
    {
        public LicenseSpecPopulateAllFromTSException()
        {
        }

        public LicenseSpecPopulateAllFromTSException(string message) : base(message)
        {
        }
    }

    public class LicenseSpecGetException : Exception
    {
        public LicenseSpecGetException()
        {
        }

        public LicenseSpecGetException(string message) : base(message)
        {
        }
    }
}
