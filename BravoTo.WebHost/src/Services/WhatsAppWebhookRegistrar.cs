/*
 * Posts this server's incoming-message URL and Basic credentials to the WhatsApp API's webhook
 * config endpoint, so forwarded messages reach the server. RegisterAsync reads the public server
 * URL and webhook credentials from the collaboration server configuration and builds the JSON
 * body. It sends the body with the given API key and reports a rejected request as a returned
 * error text. RegisterAllConfiguredDevicesAsync repeats this for each stored setting that has a
 * non-blank API key.
 */
using BravoTo.Module.Common.Models;
using BravoTo.Module.Core;
using BravoTo.Module.Core.CollaborationTools.WhatsApp;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.Extensions.Options;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Services
{
	/// <summary>
	/// Registers/re-registers the WhatsApp webhook endpoint on the WhatsApp API
	/// so the API proxy forwards incoming messages to this server.
	/// </summary>
	public class WhatsAppWebhookRegistrar
	{
		private readonly IOptionsMonitor<WhatsAppApiOptions> _waApiMonitor;
		private readonly ICollaborationServerConfiguration _collaborationServerConfig;
		private readonly ILogger _logger;

		public WhatsAppWebhookRegistrar(IOptionsMonitor<WhatsAppApiOptions> whatsAppApi,
			ICollaborationServerConfiguration collaborationServerConfig,
			ILogger logger)
		{
			_waApiMonitor = whatsAppApi;
			_collaborationServerConfig = collaborationServerConfig;
			_logger = logger.ForContext("context", LogContext.WHATSAPP);
		}

		public async Task<(bool ok, string error)> RegisterAsync(string wabaApiKey)
		{
			// CurrentValue yields the latest options on each call, so changed API settings apply
			// to the next registration.
			var waApi = _waApiMonitor.CurrentValue;
			var settings = await _collaborationServerConfig.GetWhatsAppConnectionSettings();
			var serverUrl = settings?.PublicServerUrl;

			if (string.IsNullOrWhiteSpace(serverUrl))
			{
				// Without a registered webhook the WhatsApp API has no forwarding target,
				// so no incoming message can even reach the server.
				_logger.Warning("WhatsApp public server URL is not configured. No incoming requests will be received.");
				return (false, "This server has no public server URL configured (Configuration > WhatsApp).");
			}

			// TrimEnd strips every trailing slash, so a base URL written with or without a final
			// slash gives the same webhook URL.
			var webhookUrl = serverUrl.TrimEnd('/') + "/whatsapp/incoming";

			var username = settings.WebhookUsername;
			var password = settings.WebhookPassword;
			if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
			{
				// Without credentials the forwarded calls would be rejected anyway.
				_logger.Warning("WhatsApp webhook username and password are not configured. All incoming requests are rejected.");
				return (false, "No webhook username and password configured (Configuration > WhatsApp).");
			}

			// Standard Basic scheme: username "u" and password "p" are sent as "Basic " followed
			// by the base64 of the UTF-8 bytes of "u:p".
			var basicToken = $"Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"))}";

			// Serializes to {"url": ..., "headers": {"Authorization": ...}}, using the anonymous
			// type's lowercase property names as they stand.
			var body = new
			{
				url = webhookUrl,
				headers = new Dictionary<string, string>
				{
					{ "Authorization", basicToken }
				}
			};

			var request = new HttpRequestMessage(HttpMethod.Post, waApi.Url("v1/configs/webhook"))
			{
				Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
			};
			// The header name comes from options, while the key value is supplied by the caller on
			// each call.
			request.Headers.Add(waApi.ApiKeyHeaderName, wabaApiKey);

			var response = await WhatsAppHttpClient.Shared.SendAsync(request);
			var responseBody = await response.Content.ReadAsStringAsync();

			// On a non-success status, the raw response body becomes the error text returned to
			// the caller.
			if (!response.IsSuccessStatusCode)
			{
				_logger.Error("Failed to register WhatsApp webhook. {Body}", responseBody);
				return (false, responseBody);
			}

			_logger.Information("WhatsApp webhook registered successfully.");
			return (true, null);
		}

		/// <summary>
		/// Re-registers the webhook for every configured WhatsApp device and studio.
		/// </summary>
		public async Task RegisterAllConfiguredDevicesAsync()
		{
			var allSettings = await _collaborationServerConfig.GetAllWhatsAppSettingsAsync();
			// Each registration uses the same server-wide URL and credentials, and only the API
			// key differs. Calls run one after another; a returned failure is logged and the loop
			// moves on to the next setting.
			foreach (var settings in allSettings.Where(s => !string.IsNullOrWhiteSpace(s.ApiKey)))
			{
				var (ok, error) = await RegisterAsync(settings.ApiKey);
				if (!ok)
				{
					_logger.Warning("Failed to re-register WhatsApp for device {DeviceId} studio {Studio}. {Error}",
						settings.DeviceId, settings.Studio, error);
				}
			}
		}
	}
}
