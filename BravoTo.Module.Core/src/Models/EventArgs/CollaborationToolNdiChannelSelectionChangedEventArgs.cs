/*
 * Reports the NDI channel index newly selected for one PBX account on a named device.
 */
namespace BravoTo.Module.Core.Models.EventArgs
{
    public class CollaborationToolNdiChannelSelectionChangedEventArgs
    {
        public string HybridDeviceName { get; set; }
        public int PbxAccountIndex { get; set; }
        public int NdiChannelIndex { get; set; }
    }
}
