/*
 * Loads activation service replies into a license handle, taken either from a string in memory or
 * from a file path. A native zero return means failure; the error details are then read from the
 * CommonLibrary and thrown as an ActivateTrialLicenseException.
 */
using System;
using System.Runtime.InteropServices;

namespace BrimerelFisher.Licensing.FlexNet
{
    internal class TrialLicensing : FlexObject
    {
        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "flxActCommonLicSpcAddASRFromBuffer")]
        static extern uint flxActCommonLicSpcAddASRFromBuffer(IntPtr handle, string asrString);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "flxActCommonLicSpcAddASRs")]
        static extern uint flxActCommonLicSpcAddASRs(IntPtr handle, string asrPath);

        public TrialLicensing(CommonLibrary appLibrary) : 
            base(appLibrary, null)
        {
            // This object's own handle is the common library's handle, not a handle to a trial
            // license.
            this.SetHandle(this.CommonLibrary.Handle);
        }

        /// <summary>
        /// Activates trial license
        /// </summary>
        /// <param name="Handle">Lic232 handle the trial license would be added to</param>
        /// <param name="ASRString">Activation Service reply.</param>
        public void AddASRFromBuffer(IntPtr Handle, string ASRString)
        {
            // Handle here is the parameter, which hides the inherited Handle property, so the
            // reply goes to the handle the caller supplies.
            uint retVal = flxActCommonLicSpcAddASRFromBuffer(Handle, ASRString);

            if (retVal == 0u)
            {
                // Let's get the error details from Flex
                ActivationError activationError = this.CommonLibrary.GetLastError();
                // GetLastError is read right after the failed call, so it reports the error from
                // that call.
                throw new ActivateTrialLicenseException(activationError);
            }
        }

        public void AddASR(IntPtr Handle, string ASRPath)
        {
            // AddASR takes the same zero-means-failure path as AddASRFromBuffer.
            uint retVal = flxActCommonLicSpcAddASRs(Handle, ASRPath);
            if (retVal == 0u)
            {
                // Let's get the error details from Flex
                ActivationError activationError = this.CommonLibrary.GetLastError();
                throw new ActivateTrialLicenseException(activationError);
            }
        }
    }


}
