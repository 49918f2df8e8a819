/*
 * Asks for a video key frame for one device's PBX account.
 */
namespace BravoTo.Module.Core.Models.EventArgs
{
    public class CollaborationToolVideoKeyFrameNeededEventArgs
    {
        public int PbxAccountIndex { get; set; }
        public string HybridDeviceName { get; set; }
    }
}
