using System;
using BrimerelFisher.Licensing.FlexNet;

namespace BrimerelFisher.Licensing
{
    /// <summary>
    /// Contains information about a status change event that is raised during an asynchronous operation.
    /// </summary>
    /// <remarks>
    /// Instances of this class are passed to status change event handlers.
    /// </remarks>
    public class StatusCallbackEventArgs : System.ComponentModel.CancelEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StatusCallbackEventArgs"/> class.
        /// </summary>
        /// <param name="oldStatus">The old status.</param>
        /// <param name="newStatus">The new status.</param>
        public StatusCallbackEventArgs(AsyncStatus oldStatus, AsyncStatus newStatus)
        {
            // Derives from CancelEventArgs, so a handler can set Cancel on the same instance it
            // receives.
            OldStatus = oldStatus;
            NewStatus = newStatus;
            // The description is computed once, from the new status only, when the instance is
            // built; the properties cannot change afterward.
            NewStatusDescription = EnumToMessageConverter.ToMessage(newStatus, true);
        }

        /// <summary>
        /// Gets the old status.
        /// </summary>
        /// <value>
        /// The <see cref="AsyncStatus"/> describing the old status.
        /// </value>
        public AsyncStatus OldStatus { get; private set; }

        /// <summary>
        /// Gets the new status.
        /// </summary>
        /// <value>
        /// The <see cref="AsyncStatus"/> describing the new status.
        /// </value>
        public AsyncStatus NewStatus { get; private set; }

        /// <summary>
        /// Gets the new status description.
        /// </summary>
        /// <value>
        /// A <see cref="String"/> containing the new status description.
        /// </value>
        public string NewStatusDescription { get; private set; }
    }
}
