/*
 * Maps WebRTC session rows in the hybrid database to WebRtcSessionInfo objects and back. Each
 * public method opens its own HybridDbInterface from the stored connection string, so no database
 * object is shared between calls. Reads enrich a row with caller and city records when it has a
 * positive CallerId. Create and update go through ApplyToThWebRtc and return the stored row parsed
 * without caller data. The account indices and the multiple-connection flag have no columns of
 * their own and travel as a JSON string in AdditionalParameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.Module.Core.Models;
using BravoTo.Module.HybridDatabaseAccess;
using BravoTo.Module.HybridDatabaseAccess.Models;
using Newtonsoft.Json;
using Serilog;

namespace BravoTo.Module.Core.CollaborationTools.WebRtc.DataAccess
{
    public class WebRtcDataAccess
    {
        private readonly string _dbConnectionString;
        private readonly ILogger _logger;

        public WebRtcDataAccess(string dbConnectionString, ILogger logger)
        {
            _dbConnectionString = dbConnectionString;
            _logger = logger;
        }

        /// <summary>
        /// Returns null when no row has the id. If the caller lookup returns null, GetCity is still
        /// called, with 0.
        /// </summary>
        public async Task<WebRtcSessionInfo> GetWebRtcEntry(string id)
        {
            var dbInterface = new HybridDbInterface(_dbConnectionString);
            var session = await dbInterface.GetWebRtcEntry(id);
            if (session != null)
            {
                ThCaller caller = null;
                ThCity city = null;
                if (session.CallerId > 0)
                {
                    caller = await dbInterface.GetCaller((int)session.CallerId);
                    city = await dbInterface.GetCity(caller?.CityId ?? 0);
                }
                return ParseWebRtcSession(session, caller, city);
            }
            return null;
        }

        /// <summary>
        /// Applies the same enrichment to every row, with up to two awaited lookups per row, one
        /// after another.
        /// </summary>
        public async Task<IEnumerable<WebRtcSessionInfo>> GetWebRtcEntries()
        {
            var dbInterface = new HybridDbInterface(_dbConnectionString);
            var sessions = await dbInterface.GetWebRtcEntries(); 
            var sessionInfos = new List<WebRtcSessionInfo>();
            foreach (var session in sessions)
            {
                ThCaller caller = null;
                ThCity city = null;
                if (session.CallerId > 0)
                {
                    caller = await dbInterface.GetCaller((int)session.CallerId);
                    city = await dbInterface.GetCity(caller?.CityId ?? 0);
                }
                sessionInfos.Add(ParseWebRtcSession(session, caller, city));
            }
            return sessionInfos;
        }

        public async Task<WebRtcSessionInfo> CreateWebRtcEntry(WebRtcSessionInfo sessionInfo)
        {
            var dbInterface = new HybridDbInterface(_dbConnectionString);
            var newThWebRtc = ToThWebRtc(sessionInfo);
            var newEntry = await dbInterface.InsertWebRtcEntryAsync(newThWebRtc);
            // The result is parsed with no caller or city, so name and email come from the stored
            // row and City is empty.
            return newEntry != null ? ParseWebRtcSession(newEntry, null, null) : null;
        }

        public async Task<WebRtcSessionInfo> UpdateWebRtcEntry(string id, WebRtcSessionInfo sessionInfo)
        {
            var dbInterface = new HybridDbInterface(_dbConnectionString);
            // The update callback runs the same mapping as create, so every mapped column is
            // overwritten, including with nulls from sessionInfo. A null from the database
            // interface is returned as null.
            var updated = await dbInterface.UpdateWebRtcEntryAsync(id, entry => ApplyToThWebRtc(entry, sessionInfo));
            return updated != null ? ParseWebRtcSession(updated, null, null) : null;
        }

        public async Task<bool> DeleteWebRtcEntry(string id)
        {
            var dbInterface = new HybridDbInterface(_dbConnectionString);
            return await dbInterface.DeleteWebRtcEntryAsync(id);
        }

        private ThWebRtc ToThWebRtc(WebRtcSessionInfo sessionInfo)
        {
            var thWebRtc = new ThWebRtc();
            ApplyToThWebRtc(thWebRtc, sessionInfo);
            return thWebRtc;
        }

        /// <summary>
        /// Shared by create and update, so both write exactly the same set of columns.
        /// </summary>
        private void ApplyToThWebRtc(ThWebRtc entry, WebRtcSessionInfo sessionInfo)
        {
            entry.Label = sessionInfo.Label;
            entry.Description = sessionInfo.Description;
            entry.StartUtc = sessionInfo.StartUtc;
            entry.ExpirationUtc = sessionInfo.ExpirationUtc;
            
            entry.DeviceName = sessionInfo.Device?.Name;
            // Studio numbers are 1-based in WebRtcSessionInfo and 0-based in the row. Studio 3 is
            // stored as 2, while a missing device or Studio 0 both become 0, which
            // ParseWebRtcSession reads back as Studio 1.
            entry.StudioIndex = (byte)Math.Max(0, (sessionInfo.Device?.Studio ?? 1) - 1);
            
            entry.FullName = sessionInfo.FullName;
            entry.Email = sessionInfo.Email;
            entry.VideoSupport = sessionInfo.VideoSupport;
            // The flag depends only on whether a config object exists, but ParseWebRtcSession also
            // needs both labels non-empty. A config with an empty label is therefore stored as
            // supported yet read back as null.
            entry.DualChannelAudioSupport = sessionInfo.DualChannelAudio != null;
            entry.DualChannelAudioChannel1Label = sessionInfo.DualChannelAudio?.Channel1Label;
            entry.DualChannelAudioChannel2Label = sessionInfo.DualChannelAudio?.Channel2Label;
            // The talkback channel number doubles as the support flag; on read, a value above 0
            // enables talkback.
            entry.TalkbackSupport = sessionInfo.Talkback?.TalkbackChannel;
            entry.TalkbackLabel = sessionInfo.Talkback?.Label;

            var additionalParameters = new WebRtcAdditionalParameters
            {
                Accounts = sessionInfo.AccountIndices?.ToArray() ?? new int[]{},
                MultipleConnections = sessionInfo.AllowMultipleConnections
            };
            
            
            entry.AdditionalParameters = JsonConvert.SerializeObject(additionalParameters);
            
            // The creation time is set in local time only when the entry has none yet, so an
            // update keeps the original value.
            if (!entry.CreatedLtc.HasValue)
            {
                entry.CreatedLtc = DateTime.Now;
            }
        }

        /// <summary>
        /// When a caller record is present, it overrides the name and email stored on the row;
        /// FirstName and LastName are filled only from a caller.
        /// </summary>
        private WebRtcSessionInfo ParseWebRtcSession(ThWebRtc session, ThCaller caller, ThCity city)
        {
            // additionalParameters is null for empty or malformed JSON, which gives null
            // AccountIndices and AllowMultipleConnections false. Talkback is shown only for a
            // channel above 0, with TALK as the default label.
            var additionalParameters = ParseAdditionalParameters(session.AdditionalParameters);
            var sessionInfo = new WebRtcSessionInfo
            {
                Id = session.Id.ToString(),
                Label = session.Label,
                Description = session.Description,
                StartUtc = session.StartUtc,
                ExpirationUtc = session.ExpirationUtc,
                CreatedLtc = session.CreatedLtc,
                Device = new HybridStudioInfo
                {
                    Name = session.DeviceName,
                    Studio = session.StudioIndex + 1
                },
                FullName = caller != null ? caller.FirstName + " " + caller.LastName : session.FullName,
                FirstName = caller?.FirstName,
                LastName = caller?.LastName,
                Email = caller != null ? caller.Email : session.Email,
                City = city != null ? city.City : "",
                VideoSupport = session.VideoSupport ?? false,
                DualChannelAudio = (session.DualChannelAudioSupport ?? false) && 
                                   !string.IsNullOrEmpty(session.DualChannelAudioChannel1Label) &&
                                   !string.IsNullOrEmpty(session.DualChannelAudioChannel2Label) ? 
                    new WebRtcDualAudioChannelConfig 
                    { 
                        Channel1Label = session.DualChannelAudioChannel1Label, 
                        Channel2Label = session.DualChannelAudioChannel2Label
                    } : null,
                AccountIndices = additionalParameters?.Accounts,
                AllowMultipleConnections = additionalParameters?.MultipleConnections ?? false,
                Talkback = (session.TalkbackSupport ?? 0) > 0 ? new WebRtcTalkbackConfig
                {
                    TalkbackChannel = session.TalkbackSupport ?? 0,
                    Label = string.IsNullOrEmpty(session.TalkbackLabel) ? "TALK" : session.TalkbackLabel
                } : null
            };

            return sessionInfo;
        }

        private WebRtcAdditionalParameters ParseAdditionalParameters(string additionalParameters)
        {
            // Malformed JSON is logged as a warning and treated like a missing value, so one bad
            // row doesn't fail a whole GetWebRtcEntries read.
            if (string.IsNullOrEmpty(additionalParameters)) return null;
            try
            {
                return JsonConvert.DeserializeObject<WebRtcAdditionalParameters>(additionalParameters);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Unable to parse additional WebRTC link parameters.");
            }

            return null;
        }
    }
}
