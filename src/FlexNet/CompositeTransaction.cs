/*
 * Wraps a native composite transaction whose requests are exchanged with a license server. The
 * constructor creates the native transaction, retrying once after repairing local trusted storage,
 * and then applies server and proxy settings. Callers add or fetch a TransactionRequest, then
 * either Send online or hand reply XML to ProcessResponse, and read the outcome through
 * GetResponseActions. ActiveRequest caches the current request and AddTransactionRequest replaces
 * it. The native handle is destroyed on disposal through DestroyTransaction.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BrimerelFisher.Licensing.FlexNet
{
    internal class CompositeTransaction : FlexObject
    {
        /// <summary>
        /// Native status callback signature; callerData is the pointer given to
        /// flxActTransactionSend, which Send sets to IntPtr.Zero.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate CallbackReturn UnmanagedTransactionStatusCallback(IntPtr callerData, AsyncStatus oldStatus, AsyncStatus newStatus);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool flxActTransactionCreate(IntPtr apiHandle, out IntPtr transactionHandle,
                                                           out TransactionError transactionResult);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool flxActTransactionDestroy(IntPtr transactionHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool flxActCommonRepairLocalTrustedStorage(IntPtr apiHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool flxActTransactionSetCommsAttribute(IntPtr transactionHandle,
                                                                     TransactionCommunicationParameter parameterType,
                                                                     string value);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool flxActTransactionDeleteStoredRequest(IntPtr transactionHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool flxActTransactionSend(IntPtr transactionHandle,
                                                         [MarshalAs(UnmanagedType.FunctionPtr)] UnmanagedTransactionStatusCallback callBack,
                                                         IntPtr callerData);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool flxActTransactionGetRequest(IntPtr transactionHandle, out IntPtr requestHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool flxActTransactionProcessResponse(IntPtr transactionHandle, string responseXml);

        /// <summary>
        /// Cached request, null until ActiveRequest first asks the native transaction for one or
        /// AddTransactionRequest creates one.
        /// </summary>
        private TransactionRequest _activeRequest;

        public TransactionRequest ActiveRequest
        {
            get
            {
                // On first read, wraps the request handle the native transaction already holds;
                // later reads return the same object until AddTransactionRequest replaces it.
                if (_activeRequest == null)
                {
                    if (!flxActTransactionGetRequest(Handle, out var handle))
                    {
                        throw new TransactionException("Unable to get request for transaction.");
                    }
                    _activeRequest = new TransactionRequest(this, handle);
                }
                return _activeRequest;
            }
        }

        /// <summary>
        /// Adapts the bool-returning destroy call to the void CleanupDelegate shape that FlexObject
        /// expects; the result is discarded.
        /// </summary>
        private static void DestroyTransaction(IntPtr transactionHandle)
        {
            flxActTransactionDestroy(transactionHandle);
        }

        public CompositeTransaction(CommonLibrary commonLibrary, LicenseServerCommunicationOptions communicationOptions)
            : base(commonLibrary, DestroyTransaction)
        {
            Requires.NotNull(commonLibrary, nameof(commonLibrary));
            bool success = flxActTransactionCreate(commonLibrary.Handle, out var handle, out var error);
            // When creation fails because trusted storage would not load, the storage is repaired
            // and creation is tried once more; any other failure, or a second failure, throws.
            if (!success && error == TransactionError.TrustedStorageLoadFailed)
            {
                flxActCommonRepairLocalTrustedStorage(commonLibrary.Handle);
                success = flxActTransactionCreate(commonLibrary.Handle, out handle, out error);
            }

            if (!success)
            {
                throw new TransactionException("Unable to create composite transaction.");
            }
            // The handle must be set before InitializeCommunications, whose attribute calls use
            // it. If a setting then fails, the handle is already owned and is destroyed on
            // disposal or finalization.
            SetHandle(handle);

            InitializeCommunications(communicationOptions);
        }

        /// <summary>
        /// Creates a request for this transaction under the given reference and makes it the active
        /// one, dropping any cached request.
        /// </summary>
        public TransactionRequest AddTransactionRequest(string reference)
        {
            _activeRequest = new TransactionRequest(this, reference);
            return _activeRequest;
        }

        public void Send(StatusCallback statusCallback = null)
        {
            // With no callback, null is marshalled, so the native side receives no status function
            // pointer.
            UnmanagedTransactionStatusCallback cb = null;

            if (statusCallback != null)
            {
                // The wrapper ignores callerData and forwards the old and new status to the
                // managed callback, returning its CallbackReturn to the native side.
                cb = delegate (IntPtr ptr, AsyncStatus oldStatus, AsyncStatus newStatus)
                {
                    return statusCallback(oldStatus, newStatus);
                };
            }

            if (!flxActTransactionSend(Handle, cb, IntPtr.Zero))
            {
                throw new TransactionException("Unable to send transaction request.");
            }
        }

        public void ProcessResponse(string responseXml)
        {
            // The failure text comes from TransactionException, which reads the native transaction
            // result when it is built.
            if (!flxActTransactionProcessResponse(Handle, responseXml))
            {
                throw new TransactionException("Unable to process response.");
            }
        }

        public void DeleteStoredRequest()
        {
            // The native result is ignored, so a failed delete does not throw.
            flxActTransactionDeleteStoredRequest(Handle);
        }

        public IEnumerable<TransactionResponseAction> GetResponseActions()
        {
            return TransactionResponseAction.GetResponseActionsFromTransaction(Handle);
        }

        /// <summary>
        /// A null options object is replaced with a default one, so ServerUri is always sent. Proxy
        /// port and credentials are only set when a proxy host is given, and zero port, timeout or
        /// poll interval values are skipped.
        /// </summary>
        private void InitializeCommunications(LicenseServerCommunicationOptions communicationOptions)
        {
            if (communicationOptions == null)
            {
                communicationOptions = new LicenseServerCommunicationOptions();
            }

            SetCommunicationsAttribute(TransactionCommunicationParameter.ServerUri, communicationOptions.ServerUri);

            if (!string.IsNullOrEmpty(communicationOptions.ProxyHost))
            {
                SetCommunicationsAttribute(TransactionCommunicationParameter.ProxyHost, communicationOptions.ProxyHost);
                if (communicationOptions.ProxyPort != 0)
                {
                    SetCommunicationsAttribute(TransactionCommunicationParameter.ProxyPort, communicationOptions.ProxyPort);
                }

                if (!string.IsNullOrEmpty(communicationOptions.ProxyUserName))
                {
                    SetCommunicationsAttribute(TransactionCommunicationParameter.ProxyUser, communicationOptions.ProxyUserName);
                }
                if (!string.IsNullOrEmpty(communicationOptions.ProxyPassword))
                {
                    SetCommunicationsAttribute(TransactionCommunicationParameter.ProxyPassword, communicationOptions.ProxyPassword);
                }
            }

            if (communicationOptions.ServerTimeoutSeconds != 0)
            {
                SetCommunicationsAttribute(TransactionCommunicationParameter.ServerTimeout, communicationOptions.ServerTimeoutSeconds);
            }

            if (communicationOptions.ServerPollingIntervalSeconds != 0)
            {
                SetCommunicationsAttribute(TransactionCommunicationParameter.ServerPollInterval, communicationOptions.ServerPollingIntervalSeconds);
            }
        }

        /// <summary>
        /// Values are sent as their ToString text, so a proxy port of 8080 becomes "8080". On
        /// failure, the exception message masks the proxy password as "******".
        /// </summary>
        private void SetCommunicationsAttribute(TransactionCommunicationParameter parameter, object value)
        {
            if (!flxActTransactionSetCommsAttribute(Handle, parameter, value.ToString()))
            {
                object shownValue = parameter == TransactionCommunicationParameter.ProxyPassword ? "******" : value;
                throw new TransactionException(string.Format("Unable to set communications parameter {0} to {1}.", parameter, shownValue));
            }
        }
    }
}
