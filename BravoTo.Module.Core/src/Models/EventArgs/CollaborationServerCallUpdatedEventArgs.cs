/*
 * Identifies an updated collaboration server call by device name, PBX account index and studio.
 */
namespace BravoTo.Module.Core.Models.EventArgs
{
    public class CollaborationServerCallUpdatedEventArgs
    {
        public string HybridDeviceName { get; set; }
        public int PbxAccountIndex { get; set; }
        public int Studio { get; set; }
    }
}
