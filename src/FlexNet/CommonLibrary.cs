/*
 * Initializes the native activation library, opens one handle, and exposes the handle-level
 * operations other wrappers build on: error lookup, server, communication type, proxy, status
 * callbacks and trusted storage repair. The constructor runs library init and then opens the
 * handle in the chosen activation mode; Dispose closes the handle before cleaning up the library.
 * Failing native calls are mapped to typed exceptions whose messages come from the error state
 * read back from the same handle after the call. An optional logger receives formatted messages
 * through Log.
 */
using System;
using System.Runtime.InteropServices;

namespace BrimerelFisher.Licensing.FlexNet
{
    /// <summary>
    ///     This Class  does all the initialization and does all the cleanup when the program is finished.
    /// </summary>
    internal class CommonLibrary : DisposableObject
    {
        /// <summary>
        /// Native boolean results are compared against these; most wrappers treat FlexFalse (0) as
        /// failure, while Dispose requires exactly FlexTrue (1).
        /// </summary>
        internal const uint FlexFalse = 0;
        internal const uint FlexTrue = 1;
        /// <summary>
        /// Optional; when null, Log returns without doing anything.
        /// </summary>
        private readonly ILoggerFacade _loggerFacade;
        /// <summary>
        /// Stays zero unless the handle opens; Dispose uses a zero value to skip close and cleanup.
        /// </summary>
        private readonly IntPtr _handle;

        public IntPtr Handle
        {
            get { return _handle; }
        }

        public CommonLibrary(ILoggerFacade loggerFacade = null, ActivationMode activationMode = ActivationMode.Application)
        {
            _loggerFacade = loggerFacade;
            _handle = IntPtr.Zero;

            // A null runtime path is passed to init. Both Success and AlreadyLoaded go on to open
            // the handle, so init reporting the library as already loaded is not an error. Any
            // other init result throws InitException carrying that result, and a failed open
            // throws OpenHandleException with the native error.
            var initResult = flxActCommonLibraryInit(null);
            switch (initResult)
            {
                case InitReturnValue.Success:
                case InitReturnValue.AlreadyLoaded:
                    ActivationError error;
                    if (flxActCommonHandleOpen(out _handle, activationMode, out error) == FlexFalse)
                        throw new OpenHandleException(error);
                    break;
                default:
                    throw new InitException(initResult);
            }
        }

        /// <summary>
        /// Runs native teardown only on explicit disposal and only when a handle was opened. A
        /// close result other than FlexTrue throws CloseHandleException before
        /// flxActCommonLibraryCleanup, so library cleanup happens only after a successful close.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_handle != IntPtr.Zero)
                {
                    if (flxActCommonHandleClose(_handle) != FlexTrue)
                        throw new CloseHandleException("Failed to close activation handle.");
                    flxActCommonLibraryCleanup();
                }
            }
        }

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonLibraryInit")]
        private static extern InitReturnValue
            flxActCommonLibraryInit(string runtimepath);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonHandleOpen")]
        private static extern uint flxActCommonHandleOpen(out IntPtr handle, ActivationMode mode, out ActivationError error);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonHandleClose")]
        private static extern uint flxActCommonHandleClose(IntPtr handle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonLibraryCleanup")]
        private static extern void flxActCommonLibraryCleanup();

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonHandleGetError")]
        private static extern void flxActCommonHandleGetError(IntPtr handle, out ActivationError error);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonHandleSetRemoteServer")]
        private static extern uint flxActCommonHandleSetRemoteServer(IntPtr handle,
            [MarshalAs(UnmanagedType.LPStr)] string targetServer);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonHandleGetRemoteServer")]
        private static extern IntPtr flxActCommonHandleGetRemoteServer(IntPtr handle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonHandleSetCommType")]
        private static extern uint flxActCommonHandleSetCommType(IntPtr handle,
            CommunicationType communicationType);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonHandleGetCommType")]
        private static extern CommunicationType flxActCommonHandleGetCommType(IntPtr handle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonHandleSetStatusCallback")]
        private static extern uint
            flxActCommonHandleSetStatusCallback(IntPtr handle, IntPtr callback, IntPtr callerData);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonHandleSetProxyDetails")]
        private static extern uint flxActCommonHandleSetProxyDetails(IntPtr handle,
            ulong port,
            [MarshalAs(UnmanagedType.LPStr)] string host,
            [MarshalAs(UnmanagedType.LPStr)] string userid,
            [MarshalAs(UnmanagedType.LPStr)] string password);

        /// <summary>
        /// Managed signature for the native status callback; Cdecl has to match how the native
        /// library invokes it, and PerformWithStatusCallback adapts a StatusCallback into this
        /// delegate.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate CallbackReturn UnmanagedStatusCallback(
            IntPtr userData,
            AsyncStatus oldStatus,
            AsyncStatus newStatus);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonHandleGetLastOpsErrorString")]
        private static extern IntPtr flxActCommonHandleGetLastOpsErrorString(IntPtr handle);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCompTranActivation")]
        private static extern int flxActCompTranActivation(IntPtr handle, string activationCode, string productId);


        [DllImport("BrimerelFisher.Licensing.Interop.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "flxActCommonRepairLocalTrustedStorage")]
        private static extern uint flxActCommonRepairLocalTrustedStorage(IntPtr handle);

        /// <summary>
        /// On a false native result, throws RepairTrustedStorageException carrying the full
        /// ActivationError rather than only a description.
        /// </summary>
        public void RepairLocalTrustedStorage()
        {
            if (flxActCommonRepairLocalTrustedStorage(_handle) == FlexFalse)
                throw new RepairTrustedStorageException(GetLastError());
        }

        /// <summary>
        /// Fills an ActivationError from the error state the native library keeps for this handle.
        /// </summary>
        public ActivationError GetLastError()
        {
            ActivationError error;
            flxActCommonHandleGetError(Handle, out error);
            return error;
        }

        /// <summary>
        /// Only MajorError feeds the message; other fields of the ActivationError are not used
        /// here.
        /// </summary>
        public string GetLastErrorDescription()
        {
            return EnumToMessageConverter.ToMessage(GetLastError().MajorError, true);
        }

        /// <summary>
        /// Returns null for a null native pointer; SendActivationRequest falls back to the
        /// ActivationError both then and when the string is empty.
        /// </summary>
        public string GetLastOperationsErrorDescription()
        {
            var ptr = flxActCommonHandleGetLastOpsErrorString(Handle);
            return Marshal.PtrToStringAnsi(ptr);
        }

        /// <summary>
        /// The server, communication type and proxy setters each throw their own exception type
        /// with the last error description when the native call reports false.
        /// </summary>
        public void SetActivationServer(string serverAddress)
        {
            if (flxActCommonHandleSetRemoteServer(Handle, serverAddress) == FlexFalse)
                throw new SetServerException(GetLastErrorDescription());
        }

        public string GetActivationServer()
        {
            var ptr = flxActCommonHandleGetRemoteServer(Handle);
            return Marshal.PtrToStringAnsi(ptr);
        }

        public void SetCommunicationType(CommunicationType communicationType)
        {
            if (flxActCommonHandleSetCommType(Handle, communicationType) == FlexFalse)
                throw new SetCommunicationTypeException(GetLastErrorDescription());
        }

        public CommunicationType GetCommunicationType()
        {
            return flxActCommonHandleGetCommType(Handle);
        }

        private void SetStatusCallback(IntPtr callback, IntPtr callerData)
        {
            if (flxActCommonHandleSetStatusCallback(Handle, callback, callerData) == FlexFalse)
                throw new SetCallbackException(GetLastErrorDescription());
        }

        /// <summary>
        /// Registers statusCallback only for the duration of function and clears the registration
        /// afterwards, even when function throws. With a null statusCallback nothing is registered,
        /// but the finally block still clears any callback.
        /// </summary>
        public T PerformWithStatusCallback<T>(Func<T> function, StatusCallback statusCallback)
        {
            UnmanagedStatusCallback unmanagedCallback = null;
            // The argument check sits before the try, so if it throws, no callback reset runs.
            Requires.NotNull(function, "function");
            try
            {
                if (null != statusCallback)
                {
                    if (null == unmanagedCallback)
                    {
                        // The native userData argument is dropped, so only the old and new
                        // statuses reach the managed callback; caller data is registered as
                        // IntPtr.Zero.
                        unmanagedCallback = (data, oldStatus, newStatus) => statusCallback(oldStatus, newStatus);
                    }
                    var callbackPtr = Marshal.GetFunctionPointerForDelegate(unmanagedCallback);
                    SetStatusCallback(callbackPtr, IntPtr.Zero);
                }
                return function();
            }
            finally
            {
                // Unregistering first and then calling GC.KeepAlive keeps the managed delegate
                // reachable until native code no longer holds its function pointer, so the garbage
                // collector cannot reclaim it while a callback could still arrive.
                SetStatusCallback(IntPtr.Zero, IntPtr.Zero);
                GC.KeepAlive(unmanagedCallback);
            }
        }

        /// <summary>
        /// Adapts an Action into a Func&lt;object&gt; that returns null, so the generic overload
        /// handles registration and cleanup.
        /// </summary>
        public void PerformWithStatusCallback(Action action, StatusCallback statusCallback)
        {
            Func<object> impl = () =>
            {
                action();
                return null;
            };
            PerformWithStatusCallback(impl, statusCallback);
        }

        /// <summary>
        /// The int port is cast to ulong for the native call; in an unchecked context a negative
        /// port such as -1 becomes 18446744073709551615.
        /// </summary>
        public void SetProxy(string host, int port, string userName, string password)
        {
            if (flxActCommonHandleSetProxyDetails(Handle,
                (ulong)port,
                host,
                userName,
                password) == FlexFalse)
            {
                throw new SetProxyException(GetLastErrorDescription());
            }
        }

        /// <summary>
        /// Formats only when arguments are given, so with null or empty args a message containing
        /// literal braces such as {x} is logged unchanged rather than going through string.Format.
        /// </summary>
        internal void Log(LogCategory category, string message, params object[] args)
        {
            if (_loggerFacade == null) return;
            if (args == null || args.Length == 0)
            {
                _loggerFacade.Log(message, category);
            }
            else
            {
                _loggerFacade.Log(string.Format(message, args), category);
            }
        }

        /// <summary>
        /// Returns the native int result unchanged; unlike the other wrappers it throws nothing and
        /// does not read the last error.
        /// </summary>
        public int CompTranActivation(string activationCode, string productId)
        {
            return flxActCompTranActivation(Handle, activationCode, productId);
        }
    }
}
