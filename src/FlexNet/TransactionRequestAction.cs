/*
 * Wraps a native action inside a transaction request. An action comes either from an existing
 * request through LoadRequestActions or is appended to a request by the type-taking constructor.
 * Its attributes are then read and written through the action handle. Every native call reports
 * success as a bool, and a false result becomes a TransactionException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BrimerelFisher.Licensing.FlexNet
{
    internal class TransactionRequestAction
    {
        /// <summary>
        /// Holds the owning request so each action stays tied to the request its handle came from.
        /// </summary>
        protected TransactionRequest Request { get; private set; }

        protected internal IntPtr Handle { get; private set; }

        public TransactionRequestActionType ActionType { get; private set; }

        /// <summary>
        /// This is an iterator, so none of its body runs until enumeration starts; even a null
        /// request only throws on the first MoveNext, not at the call.
        /// </summary>
        internal static IEnumerable<TransactionRequestAction> LoadRequestActions(TransactionRequest request)
        {
            Requires.NotNull(request, "request");

            int count;

            // The count is read once per enumeration; a second enumeration queries the native
            // request again.
            if (flxActTranRequestGetActionCount(request.Handle, out count) == false)
            {
                throw new TransactionException("Unable to get action count.");
            }

            for (int i = 0; i < count; i++)
            {
                IntPtr actionHandle;

                // Handles are fetched one index at a time, so a failure is lazy: with count 3 and
                // a failure at index 1, the caller has already received action 0 before the
                // exception.
                if (flxActTranRequestGetAction(request.Handle, i, out actionHandle) == false)
                {
                    throw new TransactionException("Unable to get action handle.");
                }

                yield return new TransactionRequestAction(request, actionHandle);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransactionRequestAction"/> class.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="handle">The handle.</param>
        public TransactionRequestAction(TransactionRequest request, IntPtr handle)
        {
            Requires.NotNull(request, "request");

            // A zero handle is rejected before any native call, because the type lookup below
            // needs a real action handle.
            if (handle == IntPtr.Zero)
            {
                throw new ArgumentException("Handle cannot be zero.");
            }

            TransactionRequestActionType actionType;

            // The action type always comes from the native action rather than from the caller, so
            // it matches what the request actually holds.
            if (flxActTranReqActionGetType(handle, out actionType) == false)
            {
                throw new TransactionException("Error retrieving transaction request action type.");
            }

            // The properties are assigned only after every check passes, so a failed construction
            // leaves no partly built instance.
            this.Request = request;
            this.Handle = handle;
            this.ActionType = actionType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransactionRequestAction"/> class.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="actionType">Type of the action.</param>
        public TransactionRequestAction(TransactionRequest request, TransactionRequestActionType actionType)
        {
            Requires.NotNull(request, "request");

            IntPtr actionHandle;

            // This call changes the native request: each time this constructor runs, another
            // action is appended. Building two instances with the same type adds two actions.
            if (flxActTranRequestAddAction(request.Handle, actionType, out actionHandle) == false)
            {
                throw new TransactionException("Error creating transaction request action.");
            }

            this.Request = request;
            this.Handle = actionHandle;
            this.ActionType = actionType;
        }

        public string GetAttributeValue(TransactionRequestActionAttribute attribute)
        {
            string value;

            // The out string is filled by the marshaler from the native ANSI result.
            if (flxActTranReqActionGetAttribute(Handle, attribute, out value) == false)
            {
                throw new TransactionException("Unable to get attribute value.");
            }

            return value;
        }

        public void SetAttributeValue(TransactionRequestActionAttribute attribute, string value)
        {
            if (flxActTranReqActionSetAttribute(Handle, attribute, value) == false)
            {
                throw new TransactionException("Unable to set attribute value.");
            }
        }

        /// <summary>
        /// These entry points return bool with default marshalling, where a native nonzero result
        /// reads as true.
        /// </summary>
        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "flxActTranRequestGetActionCount")]
        static extern bool flxActTranRequestGetActionCount(IntPtr requestHandle, out int count);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "flxActTranRequestGetAction")]
        static extern bool flxActTranRequestGetAction(IntPtr requestHandle, int index, out IntPtr actionHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "flxActTranRequestAddAction")]
        static extern bool flxActTranRequestAddAction(IntPtr requestHandle, TransactionRequestActionType actionType, out IntPtr actionHandle);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "flxActTranReqActionGetType")]
        static extern bool flxActTranReqActionGetType(IntPtr actionHandle, out TransactionRequestActionType actionType);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "flxActTranReqActionSetAttribute")]
        static extern bool flxActTranReqActionSetAttribute(IntPtr actionHandle, TransactionRequestActionAttribute attribute, string attributeValue);

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "flxActTranReqActionGetAttribute")]
        static extern bool flxActTranReqActionGetAttribute(IntPtr actionHandle, TransactionRequestActionAttribute attribute, out string attributeValue);
    }
}
