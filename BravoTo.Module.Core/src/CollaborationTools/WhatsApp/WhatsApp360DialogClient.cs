using BravoTo.Module.Common.Models;
using Serilog;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace BravoTo.Module.Core.CollaborationTools.WhatsApp
{
    /// <summary>
    /// Client for the WhatsApp Business API calls endpoint.
    ///
    /// Used for <b>outbound calls initiated in BravoTo</b>: a WebRTC offer is sent
    /// to the calling endpoint (<c>POST calling/calls</c>, action connect) together with the
    /// callee's number.
    ///
    /// Official documentation at Meta: https://developers.facebook.com/docs/whatsapp/cloud-api/calling/outbound-calls
    /// The key is sent in the header named by the API options.
    /// </summary>
    public class WhatsApp360DialogClient
    {
        private WhatsAppApiOptions _apiOptions;
        private readonly ILogger _logger;

        /// <summary>
        /// If not null, http requests are processed by this handler (for unit tests) instead of
        /// the shared HTTP client. The caller keeps ownership of the handler in that case.
        /// </summary>
        private readonly System.Net.Http.HttpMessageHandler _httpMessageHandlerOverride;

        private string _apiKey;

        public bool HasApiKey => !string.IsNullOrEmpty(_apiKey);

        public WhatsApp360DialogClient(WhatsAppApiOptions apiOptions, ILogger logger, string apiKey = "")
            : this(apiOptions, logger, apiKey, null)
        {
        }

        /// <summary>
        /// Internal constructor variant with optional custom HTTP message handler - e.g. mock
        /// handlers for unit tests. Not part of the public API.
        /// </summary>
        internal WhatsApp360DialogClient(WhatsAppApiOptions apiOptions, ILogger logger, string apiKey,
            System.Net.Http.HttpMessageHandler httpMessageHandlerOverride)
        {
            // A null options object falls back to defaults, so _apiOptions is never null in the
            // methods below.
            _apiOptions = apiOptions ?? new WhatsAppApiOptions();
            _logger = logger;
            _apiKey = apiKey;
            _httpMessageHandlerOverride = httpMessageHandlerOverride;
        }

        /// <summary>
        /// Updates the API key.
        /// Returns true if the key has really changed; identical key =
        /// no-op, so it can safely be called repeatedly with the latest value.
        /// </summary>
        public bool SetApiKey(string apiKey)
        {
            // Comparing two null keys counts as equal and returns false. Switching between null
            // and "" returns true, even though HasApiKey treats both as missing.
            if(_apiKey == apiKey)
            {
                return false;
            }
            _apiKey = apiKey;
            return true;
        }

        public void SetApiOptions(WhatsAppApiOptions apiOptions)
        {
            _apiOptions = apiOptions;
        }

        private HttpClient GetHttpClient()
        {
            if(_httpMessageHandlerOverride != null)
            {
                // Passing false keeps the handler alive when this HttpClient is let go, because
                // the caller owns an override handler and may reuse it across calls.
                return new HttpClient(_httpMessageHandlerOverride, false);
            }
            // The shared client is returned as is and is never wrapped in a using in this class;
            // disposing it would break every other user of the shared instance.
            return WhatsAppHttpClient.Shared;
        }

        /// <summary>
        /// Starts a call to a WhatsApp user. Calls the
        /// <c>POST calling/calls</c> endpoint with action connect.
        ///
        /// <paramref name="sdpOffer"/> = WebRTC offer from the client side.
        ///
        /// The successful response may contain the <b>SDP answer</b>, returned as
        /// <c>ImmediateSdpAnswer</c>. It is, however, not guaranteed.
        /// </summary>
        public async System.Threading.Tasks.Task<WhatsAppCallConnectResult> RequestCall(string toNumber, string sdpOffer)
        {
            // With no key, no request is sent. The result then carries no StatusCode or
            // ResponseContent, which tells it apart from a rejection by WhatsApp.
            if(string.IsNullOrEmpty(_apiKey))
            {
                _logger.Warning("WhatsApp API key missing - call to {Number} not requested. " +
                    "Check the API key on the WhatsApp configuration page.",
                    toNumber);
                return new WhatsAppCallConnectResult { Success = false };
            }
            var client = GetHttpClient();
            var body = new
            {
                messaging_product = "whatsapp",
                to = toNumber,
                action = "connect",
                session = new
                {
                    sdp_type = "offer",
                    sdp = sdpOffer
                }
            };
            _logger.Debug("Requesting WhatsApp Calling API to ring {Number} (POST {Url}).",
                toNumber, _apiOptions.Url("calling/calls"));
            using(var request = new HttpRequestMessage(HttpMethod.Post, _apiOptions.Url("calling/calls")))
            {
                // The header name comes from the options. Headers.Add throws if that name is not a
                // valid HTTP header name.
                request.Headers.Add(_apiOptions.ApiKeyHeaderName, _apiKey);
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

                var response = await client.SendAsync(request);
                // The body is read before the status check so that rejections log and return
                // WhatsApp's error text along with the status code.
                string content = await response.Content.ReadAsStringAsync();
                if(!response.IsSuccessStatusCode)
                {
                    _logger.Warning("WhatsApp rejected call to {Number}. {Status} {Content}",
                        toNumber, response.StatusCode, content);
                    return new WhatsAppCallConnectResult
                    {
                        Success = false,
                        StatusCode = response.StatusCode.ToString(),
                        ResponseContent = content
                    };
                }
                _logger.Debug("WhatsApp Calling API accepted the outgoing call request to {Number}: {Status}. Response: {Content}",
                    toNumber, response.StatusCode, content);

                // Success response: {"messaging_product":"whatsapp","calls":[{"id":"wacid...","session":{"sdp_type":"answer","sdp":"..."}}]}
                string callId = "";
                string sdpAnswer = null;
                // The body of a success response is assumed to be JSON. A non-JSON 2xx body makes
                // Parse throw, and that exception reaches the caller instead of a Success = false
                // result.
                using(var document = JsonDocument.Parse(content))
                {
                    var root = document.RootElement;
                    // A missing or empty "calls" array still yields Success = true, with CallId ""
                    // and no SDP answer. Callers must check CallId and must not rely on Success
                    // alone.
                    if(root.TryGetProperty("calls", out var calls) && calls.GetArrayLength() > 0)
                    {
                        var firstCall = calls[0];
                        if(firstCall.TryGetProperty("id", out var idElement))
                        {
                            // GetString gives null for a JSON null id, which is turned into ""
                            // here. It throws if the id is not a string.
                            callId = idElement.GetString() ?? "";
                        }
                        if(firstCall.TryGetProperty("session", out var sessionElement) &&
                            sessionElement.TryGetProperty("sdp", out var sdpElement))
                        {
                            sdpAnswer = sdpElement.GetString() ?? "";
                        }
                    }
                }
                return new WhatsAppCallConnectResult
                {
                    Success = true,
                    CallId = callId,
                    ImmediateSdpAnswer = string.IsNullOrEmpty(sdpAnswer) ? null : sdpAnswer,
                    StatusCode = response.StatusCode.ToString(),
                    ResponseContent = content
                };
            }
        }

        /// <summary>
        /// Terminates an outgoing call (<c>POST calling/calls</c>, action terminate) that we started
        /// ourselves.
        /// </summary>
        public async System.Threading.Tasks.Task TerminateCall(string callId, string toNumber = null)
        {
            if(string.IsNullOrEmpty(_apiKey))
            {
                // toNumber is used only in log messages; the terminate request identifies the call
                // by callId alone.
                _logger.Warning("WhatsApp API key missing - outgoing call {CallId} to {Number} not terminated at WhatsApp.",
                    callId, toNumber ?? "");
                return;
            }
            var client = GetHttpClient();
            var body = new
            {
                messaging_product = "whatsapp",
                call_id = callId,
                action = "terminate"
            };
            _logger.Debug("Requesting WhatsApp Calling API to terminate outgoing call {CallId} to {Number}.",
                callId, toNumber ?? "");
            using(var request = new HttpRequestMessage(HttpMethod.Post, _apiOptions.Url("calling/calls")))
            {
                request.Headers.Add(_apiOptions.ApiKeyHeaderName, _apiKey);
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

                var response = await client.SendAsync(request);
                string content = await response.Content.ReadAsStringAsync();
                if(!response.IsSuccessStatusCode)
                {
                    // A rejected terminate is only logged at Debug level, and the method returns
                    // normally, so callers cannot tell it apart from a confirmed one. Transport
                    // exceptions from SendAsync still propagate.
                    _logger.Debug("WhatsApp API rejected terminate of call {CallId} to {Number}. {Status} {Content}",
                        callId, toNumber ?? "", response.StatusCode, content);
                    return;
                }
                _logger.Debug("WhatsApp Calling API confirmed termination of call {CallId} to {Number}: {Status}",
                    callId, toNumber ?? "", response.StatusCode);
            }
        }
    }
}
