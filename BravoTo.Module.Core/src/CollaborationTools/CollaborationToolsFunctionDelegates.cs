/*
 * Declares handler signatures for collaboration tool events (call removed, call updated, key frame
 * needed, video received), each carrying one event-args object.
 */
using BravoTo.Module.Core.Models.EventArgs;

namespace BravoTo.Module.Core.CollaborationTools
{
    public static class CollaborationToolsFunctionDelegates
    {
        public delegate void CollaborationServerCallRemovedDelegate(CollaborationServerCallRemovedEventArgs eventArgs);

        /// <summary>
        /// ICollaborationTool uses this signature for both CallAdded and CallConnectionEstablished.
        /// </summary>
        public delegate void CollaborationServerCallUpdatedDelegate(CollaborationServerCallUpdatedEventArgs eventArgs);

        public delegate void CollaborationToolVideoKeyFrameNeededDelegate(CollaborationToolVideoKeyFrameNeededEventArgs eventArgs);

        public delegate void CollaborationToolVideoReceivedDelegate(CollaborationToolVideoReceivedEventArgs eventArgs);
    }
}
