/*
 * Wraps one native application activation object and drives an activation through the interop
 * library. The constructor creates the object against a CommonLibrary handle, which is also kept
 * so the product license specification can be read from it after a successful online send. Setters
 * fill the request fields. SendActivationRequest then sends the request online, or CreateRequest
 * yields request XML and ProcessResponse applies a reply. Failed calls that report a result become
 * exceptions built from the CommonLibrary's last-error state, and all native calls here use Cdecl
 * with ANSI strings.
 */
using System;
using System.Runtime.InteropServices;

namespace BrimerelFisher.Licensing.FlexNet
{
    /// <summary>
    ///     Activation object used to send activation requests.
    /// </summary>
    internal class ApplicationActivation : FlexObject
    {
        /// <summary>
        /// Library handle copied at construction; SendActivationRequest reads the response's
        /// product license specification through this handle rather than through the activation
        /// handle.
        /// </summary>
        private readonly IntPtr _appHandle;

        /// <summary>
        /// Passes the native delete function to FlexObject along with the library, then creates the
        /// native object; a false result throws CreateClientException with the library's last error
        /// description.
        /// </summary>
        public ApplicationActivation(CommonLibrary appLibrary)
            : base(appLibrary, flxActAppActivationDelete)
        {
            IntPtr handle;
            if (flxActAppActivationCreate(appLibrary.Handle, out handle) == CommonLibrary.FlexFalse)
                throw new CreateClientException(CommonLibrary.GetLastErrorDescription());
            // SetHandle is reached only after creation succeeds, so a failed create never stores a
            // handle on this object.
            SetHandle(handle);
            _appHandle = appLibrary.Handle;
        }

        /// <summary>
        ///     Gets the duration of the activation.
        /// </summary>
        public ulong GetDuration()
        {
            return flxActAppActivationDurationGet(Handle);
        }

        /// <summary>
        ///     Sets the duration of the activation.
        /// </summary>
        public void SetDuration(ulong duration)
        {
            flxActAppActivationDurationSet(Handle, duration);
        }

        /// <summary>
        ///     Gets the activation ID used in the request.
        /// </summary>
        public string GetActivationId()
        {
            // Marshal.PtrToStringAnsi copies the native ANSI string into a managed string and
            // returns null for a null pointer; the other string getters below behave the same way.
            var ptr = flxActAppActivationEntitlementIdGet(Handle);
            return Marshal.PtrToStringAnsi(ptr);
        }

        /// <summary>
        ///     Sets the activation ID used in the request.
        /// </summary>
        public void SetActivationId(string activationId)
        {
            // The activation ID is stored as the native entitlement ID, and GetActivationId reads
            // that same field back.
            flxActAppActivationEntitlementIdSet(Handle, activationId);
        }

        /// <summary>
        ///     Gets the expiration date for a subscription activation.
        /// </summary>
        public string GetExpirationDate()
        {
            var ptr = flxActAppActivationExpDateGet(Handle);
            return Marshal.PtrToStringAnsi(ptr);
        }

        /// <summary>
        ///     Sets the expiration date for a subscription activation.
        /// </summary>
        public void SetExpirationDate(string expirationDate)
        {
            flxActAppActivationExpDateSet(Handle, expirationDate);
        }

        /// <summary>
        ///     Gets the product ID used in the request.
        /// </summary>
        public string GetProductId()
        {
            var ptr = flxActAppActivationProductIdGet(Handle);
            return Marshal.PtrToStringAnsi(ptr);
        }

        /// <summary>
        ///     Sets the product ID used in the request.
        /// </summary>
        public void SetProductId(string productId)
        {
            flxActAppActivationProductIdSet(Handle, productId);
        }

        /// <summary>
        ///     Sets the vendor data key and value used in the request.
        /// </summary>
        public void SetVendorData(string key, string value)
        {
            // Key and value go to the native object as ANSI strings; GetVendorData looks a value
            // up by the same key.
            flxActAppActivationVendorDataSet(Handle, key, value);
        }

        /// <summary>
        ///     Gets the vendor data for the given key.
        /// </summary>
        public string GetVendorData(string key)
        {
            var ptr = flxActAppActivationVendorDataGet(Handle, key);
            return Marshal.PtrToStringAnsi(ptr);
        }

        /// <summary>
        /// Has the native object build the request as an XML string from the fields set so far,
        /// returned as a managed copy; a false result throws CreateRequestException with the last
        /// error description.
        /// </summary>
        public string CreateRequest()
        {
            IntPtr xmlStringPtr;
            if (flxActAppActivationReqSet(Handle, out xmlStringPtr) == CommonLibrary.FlexFalse)
                throw new CreateRequestException(CommonLibrary.GetLastErrorDescription());

            return Marshal.PtrToStringAnsi(xmlStringPtr);
        }


        /// <summary>
        /// Sends the request online and, on success, returns the product license specification
        /// taken from the response.
        /// </summary>
        public ProductLicenseSpecification SendActivationRequest()
        {
            ActivationError error;
            if (flxActAppActivationSend(Handle, out error) == CommonLibrary.FlexFalse)
            {
                // The error from the out parameter is replaced by the library's last error, which
                // supplies the MajorError checked next.
                error = CommonLibrary.GetLastError();
                // For operations errors the library's operations error text is preferred as the
                // message. If that text is null or empty, the exception falls back to the
                // ActivationError: a major error of OperationsError with an empty string throws
                // SendRequestException(error), as any other major error does.
                if (error.MajorError == ActivationErrorMajor.OperationsError)
                {
                    var operationsError = CommonLibrary.GetLastOperationsErrorDescription();
                    if (!string.IsNullOrEmpty(operationsError))
                        throw new SendRequestException(operationsError);
                }
                throw new SendRequestException(error);
            }
            // Reads the specification handle through the library handle saved at construction,
            // then wraps it together with this object's CommonLibrary.
            var productHandle = GetProductHandle(_appHandle);
            return new ProductLicenseSpecification(CommonLibrary, productHandle);
        }

        /// <summary>
        /// Fetches the product license specification handle for the given handle; a false result
        /// throws SendRequestException carrying the last ActivationError.
        /// </summary>
        public IntPtr GetProductHandle(IntPtr handle)
        {
            IntPtr prodLicenseSpecHandle;
            if (flxActCommonRespProdLicSpcGet(handle, out prodLicenseSpecHandle) == CommonLibrary.FlexFalse)
                throw new SendRequestException(CommonLibrary.GetLastError());
            return prodLicenseSpecHandle;
        }

        /// <summary>
        /// Applies a response XML string to the native object, and a false result throws
        /// ProcessResponseException. The returned bool mirrors the native isConfig flag, so any
        /// nonzero value gives true: 1 gives true and 0 gives false.
        /// </summary>
        public bool ProcessResponse(string response)
        {
            uint isConfig;

            if (flxActAppActivationRespProcess(Handle, response, out isConfig) == CommonLibrary.FlexFalse)
                throw new ProcessResponseException(CommonLibrary.GetLastErrorDescription());

            return (isConfig != CommonLibrary.FlexFalse);
        }

        /// <summary>
        /// Callers treat a FlexFalse (0) result from these uint-returning entry points as failure.
        /// </summary>
        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationCreate")]
        private static extern uint flxActAppActivationCreate(IntPtr handle, out IntPtr applicationActivation);


        /// <summary>
        /// Handed to the FlexObject base in the constructor as the delete routine for the native
        /// object.
        /// </summary>
        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationDelete")]
        private static extern void flxActAppActivationDelete(IntPtr applicationActivation);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationDurationGet")]
        private static extern uint flxActAppActivationDurationGet(IntPtr applicationActivation);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationDurationSet")]
        private static extern void flxActAppActivationDurationSet(IntPtr applicationActivation, ulong duration);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationEntitlementIdGet")]
        private static extern IntPtr flxActAppActivationEntitlementIdGet(IntPtr applicationActivation);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationEntitlementIdSet")]
        private static extern void flxActAppActivationEntitlementIdSet(IntPtr applicationActivation, string entitlementId);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationExpDateGet")]
        private static extern IntPtr flxActAppActivationExpDateGet(IntPtr applicationActivation);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationExpDateSet")]
        private static extern void flxActAppActivationExpDateSet(IntPtr applicationActivation, string expDate);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationProductIdGet")]
        private static extern IntPtr flxActAppActivationProductIdGet(IntPtr applicationActivation);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationProductIdSet")]
        private static extern void flxActAppActivationProductIdSet(IntPtr applicationActivation, string productId);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationVendorDataSet")]
        private static extern void flxActAppActivationVendorDataSet(IntPtr applicationActivation,
            [MarshalAs(UnmanagedType.LPStr)] string key,
            [MarshalAs(UnmanagedType.LPStr)] string value);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationVendorDataGet")]
        private static extern IntPtr flxActAppActivationVendorDataGet(IntPtr applicationActivation, [MarshalAs(UnmanagedType.LPStr)] string key);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationReqSet")]
        private static extern uint flxActAppActivationReqSet(IntPtr applicationActivation, out IntPtr xmlString);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationSend")]
        private static extern uint flxActAppActivationSend(IntPtr applicationActivation, out ActivationError error);


        /// <summary>
        /// isConfig receives the native flag that ProcessResponse turns into a bool.
        /// </summary>
        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActAppActivationRespProcess")]
        private static extern uint flxActAppActivationRespProcess(IntPtr
            applicationActivation,
            [MarshalAs(UnmanagedType.LPStr)] string xmlString,
            out uint isConfig);

        /// <summary>
        /// Called from GetProductHandle with the library handle, not the activation handle.
        /// </summary>
        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonRespProdLicSpcGet")]
        private static extern uint flxActCommonRespProdLicSpcGet(IntPtr applicationActivation, out IntPtr prodLicenseSpecHandle);
    }
}
