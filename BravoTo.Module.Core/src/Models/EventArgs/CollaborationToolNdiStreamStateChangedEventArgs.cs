/*
 * Reports whether the NDI stream for one PBX account on a named device is active.
 */
namespace BravoTo.Module.Core.Models.EventArgs
{
    public class CollaborationToolNdiStreamStateChangedEventArgs
    {
        public string HybridDeviceName { get; set; }
        public int PbxAccountIndex { get; set; }
        public bool IsActive { get; set; }
    }
}
