/*
 * Reads the actions of a native transaction response into managed objects. Each object holds its
 * action type plus whichever of fulfillment id and reason that type carries.
 * GetResponseActionsFromTransaction fetches the response handle immediately and hands it to an
 * iterator, which reads the action count and each action handle only as the sequence is
 * enumerated. The private constructor reads the type first and uses it to decide which attributes
 * to fetch. Any failed native step throws TransactionException.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    internal class TransactionResponseAction
    {
        #region Native Methods

        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTransactionGetResponse(
            IntPtr transactionHandle,
            out IntPtr responseHandle);

        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTranResponseGetActionCount(
            IntPtr responseHandle,
            out int count);

        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTranResponseGetAction(
            IntPtr responseHandle,
            int index,
            out IntPtr responseActionHandle);

        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTranRspActionGetType(
            IntPtr responseActionHandle,
            out TransactionResponseActionType responseActionType);

        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTranRspActionGetAttribute(
            IntPtr responseActionHandle,
            TransactionResponseActionAttributeType attributeType,
            out IntPtr attributeValuePointer);

        #endregion

        #region Properties

        /// <summary>
        /// Set once in the constructor. FulfillmentId and Reason stay null for action types that do
        /// not fetch them.
        /// </summary>
        public TransactionResponseActionType ResponseActionType { get; private set; }
        public string FulfillmentId { get; private set; }
        public string Reason { get; private set; }

        #endregion

        /// <summary>
        /// A false native return throws TransactionException naming the attribute, while success
        /// with a zero pointer gives null rather than an exception.
        /// </summary>
        private static string GetResponseActionAttribute(
            IntPtr responseActionHandle,
            TransactionResponseActionAttributeType attributeType)
        {
            IntPtr attributePointer;

            if (!flxActTranRspActionGetAttribute(responseActionHandle, attributeType, out attributePointer))
            {
                throw new TransactionException(String.Format("Unable to get response action attribute {0}.", attributeType));
            }

            return attributePointer != IntPtr.Zero ? Marshal.PtrToStringAnsi(attributePointer) : null;
        }

        /// <summary>
        /// Runs lazily, so no native call happens until the first MoveNext. The count is then read
        /// once, and each action handle is fetched in turn. A count of 0 gives an empty sequence,
        /// and a failure partway throws after earlier actions have already been yielded.
        /// </summary>
        private static IEnumerable<TransactionResponseAction> GetResponseActionsFromResponse(IntPtr responseHandle)
        {
            int count;

            if (!flxActTranResponseGetActionCount(responseHandle, out count))
            {
                throw new TransactionException("Unable to get response action count.");
            }

            for (var i = 0; i < count; i++)
            {
                IntPtr responseActionHandle;
                if (!flxActTranResponseGetAction(responseHandle, i, out responseActionHandle))
                {
                    throw new TransactionException("Unable to get response action.");
                }

                yield return new TransactionResponseAction(responseActionHandle);
            }
        }

        /// <summary>
        /// Not an iterator itself, so the response handle is fetched, and any failure thrown, when
        /// this method is called rather than at enumeration.
        /// </summary>
        internal static IEnumerable<TransactionResponseAction> GetResponseActionsFromTransaction(
            IntPtr transactionHandle)
        {
            IntPtr transactionResponse;

            if (!flxActTransactionGetResponse(transactionHandle, out transactionResponse))
            {
                throw new TransactionException("Unable to get transaction response.");
            }
            
            return GetResponseActionsFromResponse(transactionResponse);
        }

        /// <summary>
        /// Private, so instances come only from enumerating a response.
        /// </summary>
        private TransactionResponseAction(IntPtr responseActionHandle)
        {
            TransactionResponseActionType responseActionType;

            if (!flxActTranRspActionGetType(responseActionHandle, out responseActionType))
            {
                throw new TransactionException("Unable to get response action type.");
            }

            this.ResponseActionType = responseActionType;

            // The fulfillment id is read for Create, Delete, Modify, ReturnDeny and RepairDeny.
            switch (responseActionType)
            {
                case TransactionResponseActionType.Create:
                case TransactionResponseActionType.Delete:
                case TransactionResponseActionType.Modify:
                case TransactionResponseActionType.ReturnDeny:
                case TransactionResponseActionType.RepairDeny:
                    this.FulfillmentId = GetResponseActionAttribute(responseActionHandle, TransactionResponseActionAttributeType.FulfillmentId);
                    break;
            }

            // The reason is read for ReturnDeny, RepairDeny and ActivateDeny. Because the two
            // lists overlap, a ReturnDeny fetches both attributes, an ActivateDeny only Reason,
            // and a Create only FulfillmentId.
            switch (responseActionType)
            {
                case TransactionResponseActionType.ReturnDeny:
                case TransactionResponseActionType.RepairDeny:
                case TransactionResponseActionType.ActivateDeny:
                    this.Reason = GetResponseActionAttribute(responseActionHandle, TransactionResponseActionAttributeType.Reason);
                    break;
            }
        }
    }
}
