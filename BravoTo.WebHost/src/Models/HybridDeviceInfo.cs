/*
 * Nests a hybrid device's dashboard status from the outside in: the device, its studios, each
 * studio's accounts, and the call details of an account. Each level is a separate class, so the
 * dashboard can render studios and accounts from their own objects.
 */
using BravoTo.Module.Core.Models;

namespace BravoTo.WebHost.Models
{
    /// <summary>
    /// Status of a configured hybrid device as shown on the dashboard.
    /// </summary>
    public class HybridDeviceInfo
    {
        public string HybridDeviceId { get; set; }
        public string DeviceName { get; set; }
        public HybridDeviceType DeviceType { get; set; }
        /// <summary>
        /// Keeps the whole HybridDevice model next to the flat id and name.
        /// </summary>
        public HybridDevice DeviceInfos { get; set; }
        public IEnumerable<HybridDeviceStudioInfo> StudioInfos { get; set; }
        public IEnumerable<int> NdiExtensionStudios { get; set; }
    }

    public class HybridDeviceStudioInfo
    {
        public int Studio { get; set; }
        /// <summary>
        /// The device name is repeated here so a studio item carries it on its own.
        /// </summary>
        public string DeviceName { get; set; }
        public IEnumerable<HybridDeviceAccountInfo> Accounts { get; set; }
    }

    public class HybridDeviceAccountInfo
    {
        public int AccountIndex { get; set; }
        /// <summary>
        /// The device name is repeated on each account as well.
        /// </summary>
        public string DeviceName { get; set; }
        /// <summary>
        /// The tool list and the Has flags below are separate properties, and each must be filled
        /// in by whoever builds the model.
        /// </summary>
        public IList<CollaborationToolType> AvailableTools { get; set; }
        public bool HasMcsTypeFlags { get; set; }
        public bool HasTeams { get; set; }
        public bool HasWebRTC { get; set; }
        public bool HasWhatsApp { get; set; }
        public bool HasVideo { get; set; }
        public bool HasWebRTCInvitationTool { get; set; }
        public HybridDeviceAccountCallInfo CallInfo { get; set; }
    }

    public class HybridDeviceAccountCallInfo
    {
        public string TargetName { get; set; }
        /// <summary>
        /// The tool that carries the account's current call.
        /// </summary>
        public CollaborationToolType Tool { get; set; }
        public bool NdiStreamActive { get; set; }
    }
}
