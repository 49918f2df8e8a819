/*
 * Carries the device, PBX account and studio of a removed collaboration server call, and why it
 * ended.
 */
using BravoTo.Module.Core.CollaborationTools;

namespace BravoTo.Module.Core.Models.EventArgs
{
    public class CollaborationServerCallRemovedEventArgs
    {
        public string HybridDeviceName { get; set; }
        public int PbxAccountIndex { get; set; }
        public int Studio { get; set; }
        public CallEndedReason Reason { get; set; }
    }
}
