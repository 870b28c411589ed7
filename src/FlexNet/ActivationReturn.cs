/*
 * Wraps a native application return object that is created from the CommonLibrary handle and
 * released through flxActAppReturnDelete on disposal. It is filled with a product license
 * specification, a fulfillment ID and vendor data. It is then either sent online with
 * SendActivationReturn, or CreateRequest yields XML and ProcessResponse applies the reply.
 * CancelRequest asks the native side to cancel the return. Native failures surface as
 * library-specific exceptions whose text comes from the CommonLibrary's last error.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace BrimerelFisher.Licensing.FlexNet
{
    internal class ActivationReturn : FlexObject
    {
        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint flxActAppReturnCreate(IntPtr handle, out IntPtr returnHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void flxActAppReturnDelete(IntPtr returnHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void flxActAppReturnVendorDataSet(IntPtr returnHandle, string key, string value);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void flxActAppReturnProdLicSpcSet(IntPtr returnHandle, IntPtr prodLicenseSpec);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint flxActAppReturnSend(IntPtr returnHandle, out ActivationError error);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint flxActAppReturnRespProcess(IntPtr returnHandle, string xmlString, out uint isConfig);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint flxActAppReturnReqSet(IntPtr returnHandle, out IntPtr xmlString);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void flxActAppReturnFRIdSet(IntPtr returnHandle, string fulfillmentId);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool flxActAppReturnCancel(IntPtr returnHandle);

        /// <summary>
        /// Runs after the base constructor has checked and stored appLibrary. A FlexFalse result
        /// throws with the library's error text, and a zero handle despite success throws
        /// ArgumentException from SetHandle. In either case Handle stays zero, so disposal or
        /// finalization skips flxActAppReturnDelete.
        /// </summary>
        public ActivationReturn([NotNull] CommonLibrary appLibrary)
            : base(appLibrary, flxActAppReturnDelete)
        {
            uint result = flxActAppReturnCreate(CommonLibrary.Handle, out var handle);
            if (result == CommonLibrary.FlexFalse)
            {
                throw new CreateActReturnException(appLibrary.GetLastErrorDescription());
            }
            SetHandle(handle);
        }

        [UsedImplicitly]
        public void SetVendorData(string key, string value)
        {
            flxActAppReturnVendorDataSet(Handle, key , value);
        }

        public void SetProductLicenseSpecification(ProductLicenseSpecification prodLicenseSpec)
        {
            flxActAppReturnProdLicSpcSet(Handle, prodLicenseSpec.Handle);
        }

        public void SetFulfillmentId(string fulfillmentId)
        {
            flxActAppReturnFRIdSet(Handle, fulfillmentId);
        }

        public void SendActivationReturn()
        {
            uint result = flxActAppReturnSend(Handle, out var error);
            if (result == CommonLibrary.FlexFalse)
            {
                // The out error from the send call is ignored, and the library's last error is
                // read instead to pick the message.
                error = CommonLibrary.GetLastError();
                // Operations errors use the library's operations error text, or "Unknown
                // Operations Error" when that text is empty; other major codes build the message
                // from the enum value.
                if (error.MajorError == ActivationErrorMajor.OperationsError)
                {
                    string operationsErrorDescription = CommonLibrary.GetLastOperationsErrorDescription();
                    if (string.IsNullOrEmpty(operationsErrorDescription))
                    {
                        throw new SendActReturnException("Unknown Operations Error");
                    }
                    throw new SendActReturnException(operationsErrorDescription);
                }
                throw new SendActReturnException(error.MajorError);
            }
        }

        public bool ProcessResponse(string response)
        {
            uint isConfig;
            uint result = flxActAppReturnRespProcess(Handle, response, out isConfig);
            if (result == CommonLibrary.FlexFalse)
            {
                throw new ProcessResponseException(CommonLibrary.GetLastErrorDescription());
            }
            // True when the native call sets isConfig to a value other than FlexFalse.
            return isConfig != CommonLibrary.FlexFalse;
        }

        public string CreateRequest()
        {
            uint result = flxActAppReturnReqSet(Handle, out var reqXmlPtr);
            if (result == CommonLibrary.FlexFalse)
            {
                throw new CreateRequestException(CommonLibrary.GetLastErrorDescription());
            }
            // Copies the ANSI XML into a managed string; a null pointer yields null.
            return Marshal.PtrToStringAnsi(reqXmlPtr);
        }

        public void CancelRequest()
        {
            // This call reports success as a bool rather than a FlexFalse-style uint, so false is
            // the failure case here.
            bool result = flxActAppReturnCancel(Handle);
            if (!result)
            {
                throw new CancelReturnRequestException(CommonLibrary.GetLastErrorDescription());
            }
        }
    }
}
