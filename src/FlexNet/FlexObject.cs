/*
 * Base for wrappers of native handles. Subclasses set the handle once native creation succeeds,
 * and disposal or finalization hands it to the cleanup delegate given at construction.
 */
using System;
using System.Runtime.InteropServices;

namespace BrimerelFisher.Licensing.FlexNet
{
    internal abstract class FlexObject : DisposableObject
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CleanupDelegate(IntPtr handle);

        private readonly CleanupDelegate _cleanupDelegate;

        protected FlexObject(CommonLibrary commonLibrary, CleanupDelegate cleanupDelegate)
        {
            Requires.NotNull(commonLibrary, nameof(commonLibrary));

            CommonLibrary = commonLibrary;
            _cleanupDelegate = cleanupDelegate;
        }

        public IntPtr Handle { get; private set; }

        public CommonLibrary CommonLibrary { get; private set; }

        protected void SetHandle(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                throw new ArgumentException("Handle cannot be zero.");
            }
            Handle = handle;
        }

        protected override void Dispose(bool disposing)
        {
            // A handle that was never set or was already released, or one lacking a cleanup
            // delegate, skips cleanup, and zeroing it afterwards stops a second release. The
            // disposing flag is not checked, so cleanup also runs from the finalizer.
            if (Handle == IntPtr.Zero || _cleanupDelegate == null)
            {
                return;
            }
            _cleanupDelegate(Handle);
            Handle = IntPtr.Zero;
        }
    }
}
