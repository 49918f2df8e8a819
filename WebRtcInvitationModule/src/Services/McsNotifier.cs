using System.Net.Http;
using System.Threading;
using WebRtcInvitationModule.Models;

namespace WebRtcInvitationModule.Services;

/// <summary>
/// Pushes "WebRTC invitations changed" notifications to the BravoTo (MCS) running the studio -
/// so THipPro clients see additions/edits/deletions of this tool immediately instead of only after a manual
/// refresh. The MCS address is the IConfiguration key McsApiUrl.
/// </summary>
public class McsNotifier
{
    /// <summary>Name of the named HttpClient the notifier uses.</summary>
    public const string HttpClientName = "Mcs";

    private const string InvitationsChangedRoute = "api/webrtc/invitationschanged";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<McsNotifier> _logger;
    private readonly string _mcsApiUrl;

    // single-latch log noise control: warn once when the first notification fails, log the recovery,
    // everything else only at debug level
    private int _failing;

    public McsNotifier(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<McsNotifier> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _mcsApiUrl = configuration["McsApiUrl"] ?? string.Empty;
        // Only a warning: the notifier stays usable and every notification becomes a no-op.
        if (string.IsNullOrWhiteSpace(_mcsApiUrl))
        {
            _logger.LogWarning("Setting McsApiUrl is empty: changes of WebRTC invitations made in this tool are not passed on to the BravoTo, THipPro clients only see them after a manual refresh (set it to the local URL of the BravoTo, e.g. http://127.0.0.1:19000).");
        }
    }

    /// <summary>Fire & forget - an unreachable MCS never slows down or breaks a data change.</summary>
    public void NotifyInvitationsChanged(string deviceName, int studio) =>
        Task.Run(() => NotifyInvitationsChangedAsync(deviceName, studio));

    public async Task NotifyInvitationsChangedAsync(string deviceName, int studio)
    {
        // Skips silently when unconfigured or the target is incomplete; studio numbers start at 1.
        if (string.IsNullOrWhiteSpace(_mcsApiUrl) || string.IsNullOrEmpty(deviceName) || studio <= 0)
        {
            return;
        }

        try
        {
            // A trailing slash is required, otherwise the Uri constructor would replace the last
            // path segment of the base with the route.
            var baseUrl = new Uri(_mcsApiUrl.EndsWith('/') ? _mcsApiUrl : _mcsApiUrl + "/");
            var url = new Uri(baseUrl, InvitationsChangedRoute + "?deviceName=" + Uri.EscapeDataString(deviceName) + "&studio=" + studio);
            var client = _httpClientFactory.CreateClient(HttpClientName);
            using var response = await client.PostAsync(url, null);
            if (response.IsSuccessStatusCode)
            {
                // Exchange resets the latch and logs recovery only if the previous state was
                // failing, so recovery is logged once per outage.
                if (Interlocked.Exchange(ref _failing, 0) == 1)
                {
                    _logger.LogInformation("BravoTo {McsApiUrl} reachable again, THipPro clients get the changes live.", _mcsApiUrl);
                }
            }
            else
            {
                ReportFailure(deviceName, studio, "HTTP " + (int)response.StatusCode, null);
            }
        }
        catch (Exception e)
        {
            // Catches everything because the call runs inside Task.Run with no observer; an
            // escaping exception would be lost.
            ReportFailure(deviceName, studio, e.GetBaseException().Message, e);
        }
    }

    private void ReportFailure(string deviceName, int studio, string error, Exception? ex)
    {
        // Only the call that flips the latch from 0 to 1 warns; concurrent and later failures log
        // at debug until a success resets it.
        if (Interlocked.Exchange(ref _failing, 1) == 0)
        {
            _logger.LogWarning(ex, "MCS notification to {McsApiUrl} for {DeviceName} studio {Studio} failed: {Error}. THipPro clients only see changes of this tool after a manual refresh (check the setting McsApiUrl and that the BravoTo are running).", _mcsApiUrl, deviceName, studio, error);
        }
        else
        {
            _logger.LogDebug("MCS notification to {McsApiUrl} for {DeviceName} studio {Studio} still failing: {Error}", _mcsApiUrl, deviceName, studio, error);
        }
    }
}
