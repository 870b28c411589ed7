/*
 * Creates or wraps a native request that belongs to a CompositeTransaction, and exposes its
 * status, its two key/value dictionaries, its actions and its XML. A request is either created
 * natively from the transaction handle and a reference string, or wrapped around an existing
 * request handle. Handle then goes to each native call here, and the request itself is passed to
 * TransactionRequestAction to add and load actions. The dictionaries are fetched lazily and cached
 * for the life of the object, while Status and Actions are fetched again on every read.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Represents an action request.
    /// </summary>
    internal class TransactionRequest
    {
        #region Native Methods

        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTransactionCreateRequest(
            IntPtr transactionHandle,
            string reference,
            out IntPtr requestHandle);

        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTranRequestGetStatus(
            IntPtr requestHandle,
            out TransactionRequestStatus status);
        
        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTranRequestGetVendorDictionary(
            IntPtr requestHandle,
            out IntPtr dictionaryHandle);

        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTranRequestGetFLEXnetDictionary(
            IntPtr requestHandle,
            out IntPtr dictionaryHandle);

        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTranRequestSave(
            IntPtr requestHandle);

        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern Boolean flxActTranRequestGetXML(
            IntPtr requestHandle,
            out IntPtr requestXml);

        #endregion

        /// <summary>
        /// Cached wrappers that stay null until the matching property is first read; after that,
        /// the same instance is returned each time.
        /// </summary>
        private TransactionDictionary _vendorDictionary;
        private TransactionDictionary _flexNetDictionary;
        
        /// <summary>
        /// Set once by a constructor. Only the reference-string constructor obtains the handle from
        /// native code.
        /// </summary>
        protected internal CompositeTransaction Transaction { get; private set; }
        protected internal IntPtr Handle { get; private set; }

        /// <summary>
        /// The first read asks native code for the dictionary handle and throws
        /// TransactionException on failure. A zero handle returned with success makes the
        /// TransactionDictionary constructor throw ArgumentException instead.
        /// </summary>
        public IDictionary<string, string> VendorDictionary
        {
            get
            {
                if (_vendorDictionary == null)
                {
                    IntPtr dictionaryHandle;

                    if (!flxActTranRequestGetVendorDictionary(this.Handle, out dictionaryHandle))
                    {
                        throw new TransactionException("Unable to get vendor dictionary handle for request.");
                    }

                    _vendorDictionary = new TransactionDictionary(dictionaryHandle);
                }

                return _vendorDictionary;
            }
        }

        /// <summary>
        /// Follows the same lazy, cached pattern as VendorDictionary, for the request's second
        /// dictionary.
        /// </summary>
        public IDictionary<string, string> FlexNetDictionary
        {
            get
            {
                if (_flexNetDictionary == null)
                {
                    IntPtr dictionaryHandle;

                    if (!flxActTranRequestGetFLEXnetDictionary(this.Handle, out dictionaryHandle))
                    {
                        throw new TransactionException("Unable to get FlexNet dictionary handle for request.");
                    }

                    _flexNetDictionary = new TransactionDictionary(dictionaryHandle);
                }

                return _flexNetDictionary;
            }
        }

        /// <summary>
        /// Each read calls LoadRequestActions again and copies the result into a new array.
        /// </summary>
        public TransactionRequestAction[] Actions { get { return TransactionRequestAction.LoadRequestActions(this).ToArray(); } }
        /// <summary>
        /// Not cached: each read makes a new native status query and throws TransactionException if
        /// that query fails.
        /// </summary>
        public TransactionRequestStatus Status
        {
            get
            {
                TransactionRequestStatus status;

                if (!flxActTranRequestGetStatus(this.Handle, out status))
                {
                    throw new TransactionException("Unable to get request status.");
                }

                return status;
            }
        }

        /// <summary>
        /// Transaction and Handle are assigned only after the native create call succeeds. On
        /// failure the constructor throws, so no object without a handle is returned.
        /// </summary>
        internal TransactionRequest(CompositeTransaction transaction, string reference)
        {
            Requires.NotNull(transaction, "transaction");

            IntPtr requestHandle;

            if (!flxActTransactionCreateRequest(transaction.Handle, reference, out requestHandle))
            {
                throw new TransactionException("Error creating transaction request.");
            }

            this.Transaction = transaction;
            this.Handle = requestHandle;
        }

        /// <summary>
        /// Wraps a request handle that already exists. Unlike the other constructor, it makes no
        /// native call and does not check the handle, so a bad handle surfaces only at the first
        /// native call that uses it.
        /// </summary>
        internal TransactionRequest(CompositeTransaction transaction, IntPtr requestHandle)
        {
            Requires.NotNull(transaction, "transaction");

            this.Transaction = transaction;
            this.Handle = requestHandle;
        }

        /// <summary>
        /// Each call builds a new TransactionRequestAction bound to this request, passing
        /// actionType through unchanged.
        /// </summary>
        public TransactionRequestAction AddAction(TransactionRequestActionType actionType)
        {
            return new TransactionRequestAction(this, actionType);
        }

        public void Save()
        {
            if (!flxActTranRequestSave(this.Handle))
            {
                throw new TransactionException("Unable to save request.");
            }
        }

        /// <summary>
        /// The result is copied from the native ANSI buffer into a managed string; a zero pointer
        /// returned with success gives null.
        /// </summary>
        public string GetRequestXml()
        {
            IntPtr requestXml;

            if (!flxActTranRequestGetXML(this.Handle, out requestXml))
            {
                throw new TransactionException("Unable to get response XML.");
            }

            return Marshal.PtrToStringAnsi(requestXml);
        }
    }
}
