/*
 * Collects STUN, TURN, RTP port and video bitrate settings through chained setters, each returning
 * the builder. Build then turns them into the configuration objects a WebRtcNativeClient takes.
 * Settings that are missing or empty become null rather than empty configuration.
 */
using BravoTo.Module.Core.Models;
using BravoTo.Module.WebRtc;
using BravoTo.Module.WebRtc.Models;
using System.Collections.Generic;
using System.Linq;

namespace BravoTo.Module.Core.CollaborationTools.WebRtc
{
    internal class WebRtcClientBuilder
    {
        private string _stunServer;
        private IEnumerable<WebRtcTurnServerSettings> _turnServerSettings;
        private WebRtcRtpPortSettings _rtpPortSettings;
        private int _maxReceiveVideoBitrate;

        /// <summary>
        /// Each setter overwrites the stored value, so the last call wins; setters may be called in
        /// any order before Build.
        /// </summary>
        public WebRtcClientBuilder AddStunServer(string stunServer)
        {
            _stunServer = stunServer;
            return this;
        }

        public WebRtcClientBuilder AddTurnServer(IEnumerable<WebRtcTurnServerSettings> turnServerSettings)
        {
            _turnServerSettings = turnServerSettings;
            return this;
        }

        public WebRtcClientBuilder AddRtpPortSettings(WebRtcRtpPortSettings rtpPortSettings)
        {
            _rtpPortSettings = rtpPortSettings;
            return this;
        }

        public WebRtcClientBuilder SetMaxReceiveVideoBitrateInKbits(int bitrate)
        {
            _maxReceiveVideoBitrate = bitrate;
            return this;
        }

        public IWebRtcClient Build()
        {
            StunServerConfig stunServerConfig = null;
            List<TurnServerConfig> turnServerConfigs = null;
            RtpPortConfig rtpPortConfig = null;

            // A null or empty STUN address gives a null STUN config.
            if (!string.IsNullOrEmpty(_stunServer))
            {
                stunServerConfig = new StunServerConfig()
                {
                    StunServerUrl = _stunServer
                };
            }

            // A null or empty TURN list gives a null array, not an empty one. Each entry copies
            // its URL, user name and password.
            if (_turnServerSettings?.Any() == true)
            {
                turnServerConfigs = new List<TurnServerConfig>();

                foreach (var turnServerSettings in _turnServerSettings)
                {
                    turnServerConfigs.Add(new TurnServerConfig()
                    {
                        TurnServerUrl = turnServerSettings.Url,
                        Username = turnServerSettings.UserName,
                        Password = turnServerSettings.Password
                    });
                }
            }

            // A port range is passed only when UseSpecificPortRange is true. Otherwise, or when
            // the settings are null, the port config stays null.
            if (_rtpPortSettings?.UseSpecificPortRange == true)
            {
                rtpPortConfig = new RtpPortConfig()
                {
                    MinPort = _rtpPortSettings.MinPort,
                    MaxPort = _rtpPortSettings.MaxPort,
                };
            }

            TurnServerConfig[] turnServerConfig = turnServerConfigs?.ToArray();

            // The bitrate is passed as stored, which is 0 if SetMaxReceiveVideoBitrateInKbits was
            // never called.
            return new WebRtcNativeClient(stunServerConfig, turnServerConfig, rtpPortConfig, _maxReceiveVideoBitrate);
        }
    }
}
