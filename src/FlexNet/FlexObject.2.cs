using System;
using System.Runtime.InteropServices;

namespace BrimerelFisher.Licensing.FlexNet
{
    /// <summary>
    /// Base for native objects whose handle is released through a cleanup delegate.
    /// </summary>
    internal abstract class FlexObject : DisposableObject
    {
        private readonly CleanupDelegate _cleanupDelegate;

        protected FlexObject(CommonLibrary commonLibrary, CleanupDelegate cleanup)
        {
            CommonLibrary = commonLibrary;
            _cleanupDelegate = cleanup;
        }

        protected CommonLibrary CommonLibrary { get; private set; }

        /// <summary>
        /// The handle is released only on explicit dispose, never from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (Handle != IntPtr.Zero)
                    _cleanupDelegate(Handle);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate void CleanupDelegate(IntPtr handle);
    }
}
