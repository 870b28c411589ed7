/*
 * Wraps a native application repair object that is created from a CommonLibrary handle and deleted
 * with flxActAppRepairDelete when disposed. Callers configure it with a product license
 * specification, a fulfillment ID and optional vendor data. They then either send it directly with
 * SendActivationRepair, or pass CreateRequest's XML elsewhere and feed the reply to
 * ProcessResponse. Each native call that returns a uint reports failure by returning
 * CommonLibrary.FlexFalse, and the library's last error text then becomes the exception message.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace BrimerelFisher.Licensing.FlexNet
{
    internal class ActivationRepair : FlexObject
    {
        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint flxActAppRepairCreate(IntPtr handle, out IntPtr repairHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void flxActAppRepairDelete(IntPtr repairHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void flxActAppRepairProdLicSpcSet(IntPtr repairHandle, IntPtr prodLicenseSpec);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void flxActAppRepairVendorDataSet(IntPtr repairHandle, string key, string value);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint flxActAppRepairSend(IntPtr repairHandle, out ActivationError error);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint flxActAppRepairReqSet(IntPtr repairHandle, out IntPtr xmlString);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint flxActAppRepairRespProcess(IntPtr repairHandle, string xmlString, out uint isConfig);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void flxActAppRepairFRIdSet(IntPtr repairHandle, string fulfillmentId);

        /// <summary>
        /// The base constructor rejects a null library and stores it, so CommonLibrary.Handle below
        /// is the library passed in. SetHandle then throws ArgumentException if creation reported
        /// success but gave a zero handle.
        /// </summary>
        public ActivationRepair([NotNull] CommonLibrary appLibrary)
            : base(appLibrary, flxActAppRepairDelete)
        {
            uint result = flxActAppRepairCreate(CommonLibrary.Handle, out var handle);
            if (result == CommonLibrary.FlexFalse)
            {
                throw new CreateActRepairException(appLibrary.GetLastErrorDescription());
            }
            SetHandle(handle);
        }

        [UsedImplicitly]
        public void SetVendorData(string key, string value)
        {
            flxActAppRepairVendorDataSet(Handle, key , value);
        }

        public void SetProductLicenseSpecification(ProductLicenseSpecification prodLicenseSpec)
        {
            flxActAppRepairProdLicSpcSet(Handle, prodLicenseSpec.Handle);
        }

        public void SetFulfillmentId(string fulfillmentId)
        {
            flxActAppRepairFRIdSet(Handle, fulfillmentId);
        }

        public void SendActivationRepair()
        {
            uint result = flxActAppRepairSend(Handle, out var error);
            if (result == CommonLibrary.FlexFalse)
            {
                // The error returned through the out parameter is replaced by the library's last
                // error, which decides the exception's message.
                error = CommonLibrary.GetLastError();
                // Operations errors carry their own text, and an empty one becomes "Unknown
                // Operations Error"; any other major code is turned into a message from its enum
                // value.
                if (error.MajorError == ActivationErrorMajor.OperationsError)
                {
                    string operationsErrorDescription = CommonLibrary.GetLastOperationsErrorDescription();
                    if (string.IsNullOrEmpty(operationsErrorDescription))
                    {
                        throw new SendActRepairException("Unknown Operations Error");
                    }
                    throw new SendActRepairException(operationsErrorDescription);
                }
                throw new SendActRepairException(error.MajorError);
            }
        }

        public bool ProcessResponse(string response)
        {
            uint isConfig;
            uint result = flxActAppRepairRespProcess(Handle, response, out isConfig);
            if (result == CommonLibrary.FlexFalse)
            {
                throw new ProcessResponseException(CommonLibrary.GetLastErrorDescription());
            }
            // Returns true when the native side sets isConfig to anything other than FlexFalse.
            return isConfig != CommonLibrary.FlexFalse;
        }

        public string CreateRequest()
        {
            uint result = flxActAppRepairReqSet(Handle, out var reqXmlPtr);
            if (result == CommonLibrary.FlexFalse)
            {
                throw new CreateRequestException(CommonLibrary.GetLastErrorDescription());
            }
            // Copies the ANSI request XML from the native pointer into a managed string; a null
            // pointer gives null.
            return Marshal.PtrToStringAnsi(reqXmlPtr);
        }
    }
}
