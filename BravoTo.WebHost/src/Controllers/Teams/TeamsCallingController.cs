/*
 * Receives Microsoft Teams calling webhooks behind the MicrosoftTeams feature flag. A POST is
 * rebuilt as an HttpRequestMessage and handed to the Teams collaboration tool, whose response is
 * returned. A GET only sets a static flag. Both actions answer 200 OK when Teams is not
 * configured.
 */
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.CollaborationTools;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.WebApiCompatShim;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Threading.Tasks;
using Microsoft.FeatureManagement.Mvc;

namespace BravoTo.WebHost.Controllers.Teams
{
    public class TeamsCallingController : Controller
    {
        /// <summary>
        /// Static, so it is shared by every controller instance and request; only Get sets it to
        /// true, and nothing here resets it.
        /// </summary>
        public static bool EmptyTeamsCallingRequestReceived { get; set; }

        private readonly ILogger _logger;
        private readonly CollaborationServer _collaborationServer;

        public TeamsCallingController(CollaborationServer collaborationServer, ILogger logger)
        {
            _logger = logger;
            _collaborationServer = collaborationServer;
        }

        /// <summary>
        /// Handles call events from Teams.
        /// </summary>
        [HttpPost, Route(WebApiUrlRoutes.microsoftteams_Calling)]
        [FeatureGate(nameof(Constants.FeatureFlags.MicrosoftTeams))]
        public async Task<System.Net.Http.HttpResponseMessage> OnIncomingRequestAsync(string id)
        {
            _logger.Debug("Teams calling controller {Route}: Update for bot {AppId}", WebApiUrlRoutes.microsoftteams_Calling, id);
            // Default 200 OK response, returned unchanged when no Teams tool is configured, so the
            // caller sees success although nothing processed the call.
            System.Net.Http.HttpResponseMessage response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
            if (_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out CollaborationToolMsTeams msTeams))
            {
                // The WebApiCompatShim feature rebuilds the ASP.NET Core request as a
                // System.Net.Http request message, the form ProcessCallRequest takes.
                var msg = new HttpRequestMessageFeature(this.Request.HttpContext).HttpRequestMessage;
                response = await msTeams.ProcessCallRequest(msg, id);

            }
            // Applied to both the tool's response and the default one, so the client is asked to
            // close the connection after every reply.
            response.Headers.ConnectionClose = true;
            return response;
        }

        /// <summary>
        /// Records that an empty Teams calling request was received.
        /// </summary>
        [HttpGet]
        [Route(WebApiUrlRoutes.microsoftteams_Calling)]
        [FeatureGate(nameof(Constants.FeatureFlags.MicrosoftTeams))]
        public System.Net.Http.HttpResponseMessage Get()
        {
            EmptyTeamsCallingRequestReceived = true;
            return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
        }

        private string FormatJson(string json)
        {
            dynamic parsedJson = JsonConvert.DeserializeObject(json);
            return JsonConvert.SerializeObject(parsedJson, Formatting.Indented);
        }
    }
}
