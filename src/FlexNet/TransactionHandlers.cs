using System;
using System.Linq;

namespace BrimerelFisher.Licensing.FlexNet
{
    /// <summary>
    /// The status of a transaction request.
    /// </summary>
    /// <remarks>
    /// Status is returned in the TransactionCreateResponse or TransactionQueryResponse.
    /// </remarks>
    internal enum TransactionRequestStatus : uint
    {
        /// <summary>
        /// The transaction is new; it is not pending commitment and has not been completed 
        /// because the client had not sent a commit request.
        /// </summary>
        Creating,

        /// <summary>
        /// The transaction is pending commitment and has not yet been committed.
        /// </summary>
        Pending,

        /// <summary>
        /// The transaction failed health-check trust verification, so actions in the 
        /// transaction are denied.
        /// </summary>
        Untrusted,

        /// <summary>
        /// The transaction is committed and all allowed actions are taken.
        /// </summary>
        Complete,

        /// <summary>
        /// The transaction failed and the actions are to be recovered.  If TransactionQuery 
        /// and TransactionCommit are used, the client must send the status as transaction attributes
        /// and repeat the failed single request.  In addition, the client must then commit the transaction.
        /// If TransactionCreate is used, the client must first send TransactionRecover containing the
        /// status as transaction attributes, and then repeat the failed single request.  The action status
        /// attribute is not sent for TransactionCreate.
        /// </summary>
        Recover,
    }


    /// <summary>
    /// Attribute identifiers for actions returned as part of a transaction.  
    /// </summary>
    /// <remarks>
    /// Attributes are returned in the create, query, or recover responses.  When sent as part of 
    /// a transaction query or recover, an attribute ID of identifying the action sets the action's 
    /// attributes to the enclosed value.
    /// </remarks>
    internal enum TransactionResponseActionAttributeType
    {
        /// <summary>
        /// Fulfillment Id.
        /// </summary>
        FulfillmentId = 1,

        /// <summary>
        /// Trust identifier.
        /// </summary>
        TrustId = 2,

        /// <summary>
        /// Reason the action was taken.
        /// </summary>
        Reason = 3,

        /// <summary>
        /// Comment.  Free-form text.
        /// </summary>
        Comment = 4,

        /// <summary>
        /// Rights identifier type (e.g. user name).
        /// </summary>
        RightsIdType = 5,

        /// <summary>
        /// Rights identifier value.
        /// </summary>
        RightsIdValue = 6,
    }


    /// <summary>
    /// The types of allowed actions for a transaction.
    /// </summary>
    /// <remarks>
    /// Types provide an opportunity for the client to specify in advance a specific action type 
    /// to be taken for the transaction instead of a service infering the type from the fulfillment 
    /// or process to determine the action.
    /// </remarks>
    internal enum TransactionResponseActionType
    {
        /// <summary>
        /// The client wants the service to determine the type of action to take.
        /// </summary>
        Configure = 1,

        /// <summary>
        /// The client wants to activate a FlexNet license(s) for the identified product
        /// based on a fulfillment entitlement PAK or trust revocation UUID.
        /// </summary>
        Create,

        /// <summary>
        /// The client wants to return the license(s) fulfilled from the identified product  PAK or trust revocation UUID.
        /// </summary>
        Delete,

        /// <summary>
        /// The client wants to replace the license(s) fulfilled from the identified PAK or trust revocation 
        /// UUID with up-gradeable license(s) for the requested de-scoped or version-restricted product; 
        /// this action is used for one-step repair.
        /// </summary>
        Modify,

        /// <summary>
        /// The client want to replace the license(s) fulfilled from the identified PAK or trust 
        /// revocation UUID with a replacement license(s) of the same type for the same product 
        /// that fulfilled the request; this action is used for recovery.
        /// </summary>
        Repair,

        /// <summary>
        /// The client had been denied the right to perform the Configure action; 
        /// this type identifies that action.
        /// </summary>
        ActivateDeny,

        /// <summary>
        /// The client had been denied the right to perform the Delete action; 
        /// this type identifies that action.
        /// </summary>
        ReturnDeny,

        /// <summary>
        /// The client has been denied the right to perform the Modify or Repair actions;
        /// this type identifies that action.
        /// </summary>
        RepairDeny,
    }
}
