/*
 * Answers WhatsApp user searches for a hybrid device and studio. It normalizes the phone number
 * and checks WhatsAppProfileNameCache; on a miss it looks the name up in the hybrid database's
 * message history and caches only non-empty names. The result goes back as a
 * WhatsAppUserSearchResultModel in the requested encryption format, with Found false and an empty
 * name when nothing is known.
 */
using System;
using BravoTo.Module.Core.App;
using BravoTo.WebHost.Extensions;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using Microsoft.AspNetCore.Mvc;
using BravoTo.WebHost.Services;
using Serilog;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.FeatureManagement.Mvc;

namespace BravoTo.WebHost.Controllers.WebApi
{
    public class WhatsAppWebApiController : Controller
    {
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        private readonly ILogger _logger;

        public WhatsAppWebApiController(ICollaborationServerConfiguration collaborationServerConfig,ILogger logger)
        {
            _collaborationServerConfig = collaborationServerConfig;
            _logger = logger;
        }

        [HttpGet, Route(WebApiUrlRoutes.whatsapp_usersearch), Produces("application/json"), FeatureGate(nameof(Constants.FeatureFlags.WhatsApp))]
        public async System.Threading.Tasks.Task<ActionResult<string>> SearchUser([FromQuery] string deviceName, [FromQuery] int studio, [FromQuery] int encVersion, [FromQuery] string phoneNumber)
        {
            var log = _logger.ForContext("DeviceName", deviceName).ForContext("Studio", studio).ForContext("PhoneNumber", phoneNumber);
            if (_collaborationServerConfig.IsBlockApiCall(Request))
            {
                log.Warning("Blocked request to {Route} from the public URL (API access from public URL is disabled).", WebApiUrlRoutes.whatsapp_usersearch);
                return Unauthorized();
            }

            log.Verbose("Web API {Route}: PhoneNumber={PhoneNumber}", WebApiUrlRoutes.whatsapp_usersearch, phoneNumber);

            // Whitespace-only phone numbers are rejected here, before normalization.
            if (string.IsNullOrEmpty(deviceName) || studio < 0 || !Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion) || string.IsNullOrWhiteSpace(phoneNumber))
            {
                log.Warning("Web API {Route}: Invalid input parameters.", WebApiUrlRoutes.whatsapp_usersearch);
                return BadRequest();
            }

            // Strips '+', spaces and hyphens so each number has a single cache key, for example
            // "+12 345-678" becomes "12345678".
            phoneNumber = phoneNumber?.Replace("+", "").Replace(" ", "").Replace("-", "").Trim();

            // Reuse a previous lookup result.
            bool found = WhatsAppProfileNameCache.TryGet(phoneNumber, out string name);
            // Misses are not cached, so an unknown number reaches the database on every search.
            if (!found)
            {
                name = await LookUpNameFromMessageHistoryAsync(deviceName, studio, phoneNumber, log);
                found = !string.IsNullOrEmpty(name);
                if (found)
                {
                    WhatsAppProfileNameCache.Remember(phoneNumber, name);
                }
            }

            var dto = new WhatsAppUserSearchResultModel()
            {
                PhoneNumber = phoneNumber,
                Name = found ? name : "",
                Found = found
            };
            return WebApiResponseHelper.CreateResponse(dto, (WebApiEncryptionVersion)encVersion);
        }

        /// <summary>
        /// Looks up the name a WhatsApp number is known by from the hybrid database's message history.
        /// Must not throw - a lookup failure must never break the user search itself.
        /// </summary>
        private async System.Threading.Tasks.Task<string> LookUpNameFromMessageHistoryAsync(string deviceName, int studio, string phoneNumber, ILogger logger)
        {
            try
            {
                string hybridDeviceId = deviceName;
                // deviceName may already be a hybrid device GUID; only non-GUID names are resolved
                // through the configuration.
                if (!Guid.TryParse(deviceName, out _))
                {
                    hybridDeviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceName);
                }

                WhatsAppSettingsModel whatsAppSettings = await _collaborationServerConfig.GetWhatsAppSettings(hybridDeviceId, studio, false);
                // Without a configured business number, the lookup stops with null.
                string businessNumber = WhatsAppProfileNameCache.Normalize(whatsAppSettings?.WhatsAppNumber);
                if (string.IsNullOrEmpty(businessNumber)) return null;

                HybridDatabaseConnectionInfoModel dbSettings = await _collaborationServerConfig.GetHybridDatabaseConnection(hybridDeviceId, studio);
                if (dbSettings == null) return null;

                // The connection string is assembled from the studio's stored SQL Server settings
                // on each lookup.
                var db = new BravoTo.Module.HybridDatabaseAccess.HybridDbInterface(
                    "Server=" + dbSettings.SqlServer + ";Database=" + dbSettings.SqlDatabase +
                    ";User Id=" + dbSettings.SqlUser + ";Password=" + dbSettings.SqlPassword + ";");
                // The client's number is matched together with the business number to find the
                // latest known name.
                return await db.GetLatestClientNameAsync(phoneNumber, businessNumber);
            }
            catch (Exception e)
            {
                // Any failure is logged at Debug and turned into null, which SearchUser treats as
                // not found.
                logger.Debug(e, "Unable to get WhatsApp client name of {PhoneNumber} from message history.", phoneNumber);
                return null;
            }
        }
    }
}
