/*
 * Holds the WebRTC settings and the connect state derived from them, and owns the WebRtcCallEngine
 * that those settings configure. The state starts as NOT_CONFIGURED whatever settings are passed
 * in, and only SetSettings recomputes it and notifies ConnectStateUpdated subscribers.
 */
using BravoTo.Module.Core.ClientVideo;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Pbx;
using BravoTo.Module.Core.Services.VideoLicense;
using Serilog;

namespace BravoTo.Module.Core.CollaborationTools.WebRtc
{
    class WebRtcSessionManager
    {
        private readonly ILogger _logger;
        private readonly IPbxClientsHandler _pbx;

        private WebRtcSettings _settings;
        private WebRtcConnectState _connectState;
        
        public WebRtcCallEngine CallEngine { get; }

        public event WebRtcFunctionDelegates.WebRtcConnectStateUpdateDelegate ConnectStateUpdated;

        public WebRtcSessionManager(WebRtcSettings settings, IPbxClientsHandler pbx, IVideoLicenseState videoLicenseState, IClientVideoProvider clientVideoProvider, INdiStreamingService ndiService, ILogger logger)
        {
            _logger = logger;
            _settings = settings;
            _pbx = pbx;
            _connectState = WebRtcConnectState.NOT_CONFIGURED;
            
            CallEngine = new WebRtcCallEngine(_pbx, settings, videoLicenseState, clientVideoProvider, ndiService, _logger);
        }

        public WebRtcSettings GetSettings()
        {
            return _settings;
        }
        
        public WebRtcConfigInfo GetConfigInfo()
        {
            var configInfo = new WebRtcConfigInfo
            {
                ConnectState = _connectState
            };

            return configInfo;
        }

        // update settings
        public void SetSettings(WebRtcSettings settings)
        {
            // Calls are ended before the new settings are stored, so no call carries on under the
            // old ones. The state is INITIALIZED only for a non-empty PublicUrl, and null settings
            // count as NOT_CONFIGURED. The engine receives the settings last, after subscribers
            // have heard the new state.
            CallEngine.EndAllCalls();
            _settings = settings;
            _connectState = string.IsNullOrEmpty(_settings?.PublicUrl) ? WebRtcConnectState.NOT_CONFIGURED : WebRtcConnectState.INITIALIZED;
            ConnectStateUpdated?.Invoke(_connectState);
            CallEngine.SetSettings(_settings);
        }
    }
}
