using System;
using System.Runtime.InteropServices;

namespace BrimerelFisher.Licensing.FlexNet
{
    /// <summary>
    /// Provides access to the Virtualization API.
    /// </summary>
    internal static class VirtualizationLibrary
    {
        /// <summary>
        /// Gets a value indicating whether the license library running on a virtual machine.
        /// </summary>
        /// <param name="commonLibrary">An instance of <see cref="CommonLibrary"/>.</param>
        public static bool GetVirtualMachineStatus(CommonLibrary commonLibrary)
        {
            Requires.NotNull(commonLibrary, "commonLibrary");

            uint isVirtual;
            var retVal = flxActCommonVirtualStatusGet(commonLibrary.Handle, out isVirtual);

            // A FlexFalse return marks a failed query. The details are read at once and thrown, so
            // isVirtual is never read after a failure.
            if (retVal == CommonLibrary.FlexFalse)
            {
                // Let's get the error details from Flex
                ActivationError activationError = commonLibrary.GetLastError();

                throw new VirtualizationLibraryException(activationError);
            }

            // Any value other than FlexFalse counts as virtual, not only 1.
            return isVirtual != CommonLibrary.FlexFalse;
        }

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "flxActCommonVirtualStatusGet")]
        static extern uint flxActCommonVirtualStatusGet(IntPtr handle, out uint bVirtual);
    }
}
