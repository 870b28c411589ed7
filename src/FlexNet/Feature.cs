/*
 * Static wrapper over the FNP functions of the interop library, using StdCall rather than the
 * Cdecl convention of the activation calls. It offers handle and job setup and teardown, feature
 * checkout and checkin, and version and error text lookups. The class keeps no fields beyond two
 * constants, so every call goes straight to native code. Setup calls and CheckIn throw
 * ApiErrorException when the result is not Success, while CheckOut hands the ReturnValue back for
 * the caller to inspect.
 */
using System;
using System.Runtime.InteropServices;

namespace BrimerelFisher.Licensing.FlexNet
{
    internal class Feature
    {
        /// <summary>
        /// Defaults for the shorter CheckOut overloads: CheckOut("X") calls FNP_checkout("X",
        /// "1.0", 1), and CheckOut("X", 3) uses version 1.0 with quantity 3.
        /// </summary>
        public const string DefaultVersion = "1.0";
        public const int DefaultQuantity = 1;

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "FNP_checkout")]
        private static extern ReturnValue FNP_checkout([MarshalAs(UnmanagedType.LPStr)] string featureName, 
                                                       [MarshalAs(UnmanagedType.LPStr)] string featureVersion,
                                                       int numberOfLicenses);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "FNP_checkin")]
        private static extern ReturnValue FNP_checkin([MarshalAs(UnmanagedType.LPStr)] string featureName);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "FNP_errstring")]
        private static extern IntPtr FNP_errstring();

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "FNP_InitHandle")]
        private static extern ReturnValue FNP_InitHandle();

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "FNP_CreateJob")]
        private static extern ReturnValue FNP_CreateJob();

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "FNP_SetAttr")]
        private static extern ReturnValue FNP_SetAttr([MarshalAs(UnmanagedType.LPStr)] string licPath);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "FNP_CleanupHandle")]
        private static extern ReturnValue FNP_CleanupHandle();

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "FNP_FreeJob")]
        private static extern ReturnValue FNP_FreeJob();

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "FNP_GetVersion")]
        private static extern IntPtr FNP_GetVersion();

        public static ReturnValue CheckOut(string feature)
        {
            return CheckOut(feature, DefaultVersion, DefaultQuantity);
        }

        public static ReturnValue CheckOut(string feature, int quantity)
        {
            return CheckOut(feature, DefaultVersion, quantity);
        }

        /// <summary>
        /// Initialization and job setup throw ApiErrorException on any result other than Success.
        /// </summary>
        public static void InitializeHandle()
        {
            var results = FNP_InitHandle();
            if (results != ReturnValue.Success)
            {
                throw new ApiErrorException(results);
            }
        }

        public static void CreateJob()
        {
            var results = FNP_CreateJob();
            if (results != ReturnValue.Success)
            {
                throw new ApiErrorException(results);
            }
        }

        /// <summary>
        /// Always passes the fixed license path "." to FNP_SetAttr.
        /// </summary>
        public static void SetAttribute()
        {
            var results = FNP_SetAttr(".");
            if (results != ReturnValue.Success)
            {
                throw new ApiErrorException(results);
            }
        }

        public static string GetVersion()
        {
            var ptr = FNP_GetVersion();
            return Marshal.PtrToStringAnsi(ptr);
        }

        /// <summary>
        /// FreeJob and CleanupHandle return nothing to the caller, and the native ReturnValue is
        /// discarded.
        /// </summary>
        public static void FreeJob()
        {
            FNP_FreeJob();
        }

        public static void CleanupHandle()
        {
            FNP_CleanupHandle();
        }

        /// <summary>
        /// Returns the native result without throwing, so callers check for Success themselves;
        /// CheckIn, by contrast, throws on any other result.
        /// </summary>
        public static ReturnValue CheckOut(string feature, string version, int quantity)
        {
            return FNP_checkout(feature, version, quantity);
        }
        public static void CheckIn(string feature)
        {
            var results = FNP_checkin(feature);
            if (results != ReturnValue.Success)
            {
                throw new ApiErrorException(results);
            }
        }

        /// <summary>
        /// A null pointer from FNP_errstring yields the fixed text Invalid Handle instead of null.
        /// </summary>
        public static string GetErrorString()
        {
            var ptr = FNP_errstring();
            if (ptr == IntPtr.Zero)
            {
                return "Invalid Handle";
            }
            return Marshal.PtrToStringAnsi(ptr);
        }
    }

}
