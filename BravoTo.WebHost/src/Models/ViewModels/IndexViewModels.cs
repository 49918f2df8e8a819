/*
 * View models for the index page's partials. CallStatsDialogViewModel describes one call for the
 * statistics dialog. HybridDeviceInfoViewModel combines a device's address, license and status
 * with its per-studio tool settings, and each studio entry holds the Teams, WebRTC and NDI
 * details.
 */
using BravoTo.Module.Core.Models;
using BravoTo.Module.Domain.Enums;
using BravoTo.Module.GarvidexTHPbx.Models;

namespace BravoTo.WebHost.Models.ViewModels
{
    /// <summary>
    /// Model of the _CallStatsDialog partial.
    /// </summary>
    public class CallStatsDialogViewModel
    {
        public string DeviceName { get; set; }
        public int AccountIndex { get; set; }
        public int Studio { get; set; }
        public CollaborationToolType Tool { get; set; }
        public string TargetName { get; set; }
        /// <summary>
        /// The codec types come from the Garvidex PBX module, not from the core models.
        /// </summary>
        public GarvidexAudioCodec AudioCodec { get; set; }
        public GarvidexVideoCodec VideoCodec { get; set; }
    }

    /// <summary>
    /// Model of the _HybridDeviceInfo partial; CollaborationToolsInfo is keyed by studio number.
    /// </summary>
    public class HybridDeviceInfoViewModel
    {
        public string Ip { get; set; }
        public int Port { get; set; }
        public LicenseInfo LicenseInfo { get; set; }
        /// <summary>
        /// This flag is set on the view model itself, next to the HybridDeviceInfo it wraps.
        /// </summary>
        public bool HasWebRTCInvitationTool { get; set; }
        public HybridDeviceInfo DeviceInfo { get; set; }
        public Dictionary<int, HybridStudioCollaborationToolsInfo> CollaborationToolsInfo { get; set; }
        /// <summary>
        /// This is nullable, so views must handle a missing expiry date.
        /// </summary>
        public DateTime? EmailSenderExpirationDate { get; set; }
    }

    public class HybridStudioCollaborationToolsInfo
    {
        /// <summary>
        /// Any of the three tool parts may be left unset for a studio, so views should check each
        /// one.
        /// </summary>
        public HybridStudioCollaborationToolMsTeamsInfo MsTeams { get; set; }
        public HybridStudioCollaborationToolWebRtcInfo WebRtc { get; set; }
        public HybridStudioNdiExtensionInfo Ndi { get; set; }
    }

    public class HybridStudioCollaborationToolMsTeamsInfo
    {
        public string BotName { get; set; }
        /// <summary>
        /// Paired with ErrorMessage, which holds the text shown when the bot is not valid.
        /// </summary>
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class HybridStudioCollaborationToolWebRtcInfo
    {
        public string StudioName { get; set; }
    }

    public class HybridStudioNdiExtensionInfo
    {
        public string SenderName { get; set; }
        public bool UseMultiLineSender { get; set; }
        public string NdiSourceUrl { get; set; }
    }
}
