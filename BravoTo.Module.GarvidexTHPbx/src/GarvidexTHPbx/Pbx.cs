/*
 * Acts as a small SIP registrar on one UDP endpoint: REGISTER requests are checked,
 * digest-authenticated against a password derived from the user name, and then either refreshed
 * for a known client or held open while the host decides. The host answers a held request through
 * SendFinalRegisterResponse, which builds a PbxClient from the user name, the studio headers and a
 * license string, and stores it in a concurrent map under a fresh Guid. INVITE, CANCEL, BYE and
 * ACK are forwarded to the client matched by device name, account index and default studio taken
 * from the From user. Clients leave through registration timeout, an out-of-range expiry or
 * Dispose, and each of these goes through RemoveInternalSIPClient, which raises ClientRemoved.
 */
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.GarvidexTHPbx.Models;
using BravoTo.Module.GarvidexTHPbx.Logging;
using SIPSorcery;
using SIPSorcery.Sys;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using Serilog;
using Serilog.Extensions.Logging;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BravoTo.Module.GarvidexTHPbx
{
    public class Pbx : IDisposable
    {
        /// <summary>
        /// Accepted REGISTER expiry range in seconds, inclusive at both ends; a request outside it
        /// gets 423 Interval Too Brief and drops any matching client.
        /// </summary>
        private const int MIN_REGISTRATION_TIMEOUT = 60;
        private const int MAX_REGISTRATION_TIMEOUT = 500;

        private readonly ILogger _logger;

        private readonly SIPAccountSetup _accountSetup;
        private readonly SIPTransport _sipTransport;

        /// <summary>
        /// Checked only for REGISTER requests that pass the header and expiry checks; when false
        /// they get 503 Service Unavailable, and refresh REGISTERs are refused too, so existing
        /// clients are not renewed.
        /// </summary>
        private bool _allowAllRegistrations = true;

        /// <summary>
        /// Registered clients keyed by the Guid from CreateNewClientId; lookups by device name,
        /// account index and studio scan the values.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IPbxClient> _internalClients;
        /// <summary>
        /// REGISTER transactions held after successful authentication until the host calls
        /// SendFinalRegisterResponse; they are matched by To user name and removed once answered.
        /// </summary>
        private readonly List<SIPNonInviteTransaction> _registrarTransactions;

        private readonly PbxTrafficRecorder _trafficRecorder;

        public IPEndPoint LocalEndPoint { get; }

        public event PbxFunctionDelegates.PbxClientRegisteredDelegate ClientRegistered;

        public event PbxFunctionDelegates.PbxClientRemovedDelegate ClientRemoved;

        public event PbxFunctionDelegates.PbxClientTriesRegistering ClientTriesRegistering;

        public event Action<Guid> ClientStudiosUpdated;

        public event Action<Guid> ClientNdiExtensionStudiosUpdated;

        /// <summary>
        /// Leaves the transport, account setup and collections null; only the other constructor
        /// makes a working instance.
        /// </summary>
        public Pbx()
        {
        }

        /// <summary>
        /// Throws ArgumentException before any socket is opened when the setup fails
        /// AccountSetuptValid, and lets a bind failure of the UDP channel propagate to the caller.
        /// </summary>
        public Pbx(IPEndPoint localIPEndPoint, SIPAccountSetup accountSetup, ILogger logger, bool useInternalSIPSorceryLogging = false)
        {
            _logger = logger;

            _internalClients = new ConcurrentDictionary<Guid, IPbxClient>();
            _registrarTransactions = new List<SIPNonInviteTransaction>();

            LocalEndPoint = localIPEndPoint;

            if (!AccountSetuptValid(accountSetup))
            {
                throw new ArgumentException("Invalid account setup.");
            }
            _accountSetup = accountSetup;

            // Verbose global Serilog logging turns on SIPSorcery's own trace logs even when the
            // caller passed false.
            useInternalSIPSorceryLogging = useInternalSIPSorceryLogging || Serilog.Log.IsEnabled(LogEventLevel.Verbose);

            _sipTransport = new SIPTransport();

            if (useInternalSIPSorceryLogging)
            {
                LogFactory.Set(new SerilogLoggerFactory(_logger));
                _sipTransport.EnableTraceLogs();
            }

            // The machine host name is used as the host in Contact headers the transport
            // generates.
            _sipTransport.ContactHost = Dns.GetHostName();

            try
            {
                _sipTransport.AddSIPChannel(new SIPUDPChannel(LocalEndPoint));
            }
            catch
            {
                throw;
            }

            _trafficRecorder = new PbxTrafficRecorder(_sipTransport, 30);

            // Handlers are attached last, so no request is processed before the channel and
            // recorder exist.
            _sipTransport.SIPTransportRequestReceived += OnSIPTransportRequestReceived;
            _sipTransport.SIPRequestInTraceEvent += OnSIPRequestInTraceEvent;
        }

        public void Dispose()
        {
            // Unsubscribing first stops new requests from creating or refreshing clients while
            // existing ones are torn down.
            _sipTransport.SIPTransportRequestReceived -= OnSIPTransportRequestReceived;
            _sipTransport.SIPRequestInTraceEvent -= OnSIPRequestInTraceEvent;

            // Order: hang up calls, remove clients (raising ClientRemoved for each), stop the
            // recorder, then shut down the transport they all send through.
            DropAllConnections();
            RemoveAllInternalSIPClients();

            _trafficRecorder.StopRecording();
            _trafficRecorder.Dispose();

            _sipTransport.Shutdown();
        }

        public void SetAllowRegistrations(bool allow)
        {
            _allowAllRegistrations = allow;
        }

        public IEnumerable<IPbxClient> GetInternalClients()
        {
            // Returns a snapshot list, so callers can enumerate it while clients are added or
            // removed.
            return _internalClients.Values.ToList();
        }

        /// <summary>
        /// Hangs up matching clients but keeps them registered; the device name comparison is exact
        /// and case-sensitive.
        /// </summary>
        public void DropConnections(string deviceName, int accountIndex)
        {
            foreach (IPbxClient client in _internalClients.Values)
            {
                if (client.DeviceName.Equals(deviceName) && client.AccountIndex == accountIndex)
                {
                    client.HangUpCall();
                }
            }
        }

        public void DropAllConnections()
        {
            foreach (IPbxClient client in _internalClients.Values)
            {
                client.HangUpCall();
            }
        }

        public void RemoveAllInternalSIPClients()
        {
            // Removing while enumerating is allowed here because ConcurrentDictionary enumeration
            // tolerates concurrent changes.
            foreach (KeyValuePair<Guid, IPbxClient> pair in _internalClients)
            {
                RemoveInternalSIPClient(pair.Key);
            }
        }

        /// <summary>
        /// Does nothing for an unknown id, so when a timeout races with an explicit removal, only
        /// one TryRemove succeeds and ClientRemoved is raised once.
        /// </summary>
        public void RemoveInternalSIPClient(Guid id)
        {
            if (_internalClients.TryRemove(id, out IPbxClient pbxClient))
            {
                pbxClient.HangUpCall();

                // Detached before Dispose so the removed client no longer holds a reference to
                // this Pbx through the event.
                pbxClient.RegistrationTimeout -= OnClientRegistrationTimeout;

                pbxClient.Dispose();

                // Raised only after the client has left the map, so a handler calling
                // GetInternalClients no longer sees it.
                ClientRemoved?.Invoke(id, pbxClient.AccountIndex, pbxClient.AllStudios, pbxClient.DeviceName);
            }
        }

        /// <summary>
        /// Answers a REGISTER held by OnSIPTransportRequestReceived; user must equal the To user
        /// name passed to ClientTriesRegistering. Does nothing when no held transaction matches,
        /// and when several match, the first one held is answered.
        /// </summary>
        public void SendFinalRegisterResponse(string user, bool allowRegister, string reason = null)
        {
            SIPNonInviteTransaction tmpNoInviteTransaction = _registrarTransactions.Where(t => t.TransactionRequest.Header.To.ToURI.User == user).FirstOrDefault();
            if (tmpNoInviteTransaction != null)
            {
                SIPRequest sipRequest = tmpNoInviteTransaction.TransactionRequest;

                if (allowRegister)
                {
                    // The id is created before the 200 OK is sent, so the client can be stored
                    // under it right after.
                    Guid id = CreateNewClientId();
                    string remoteSipAddress = ParseSIPAddress(sipRequest);

                    // Decodes the user name again because a held transaction keeps only the
                    // request, not the decoded parts.
                    if (DecodeSipAccount(user, _accountSetup.UserNamePattern, out string deviceName, out int accountIndex, out int studio))
                    {
                        // Without a studio list header the client serves only the studio from its
                        // user name; for example, user deskA-3-2 under pattern
                        // {DeviceName}-{AccountIndex}-{Studio} gives studios [2].
                        List<int> studios = sipRequest.Header.GarvidexStudioList?.Studios;
                        if (studios == null)
                        {
                            studios = new List<int> { studio };
                        }

                        List<int> ndiExtensionStudios = sipRequest.Header.GarvidexNdiExtensionStudios?.Studios ?? new List<int>();

                        // The license string is taken from the digest user name of the first
                        // authentication header, not from a User-Agent header; missing headers
                        // give an empty string, which leaves every LicenseInfo property at its
                        // default.
                        string userAgent = sipRequest.Header.AuthenticationHeaders?.FirstOrDefault()?.SIPDigest?.Username ?? "";
                        DecodeCustomLicenseFlags(userAgent, out LicenseInfo licenseInfo);

                        _logger.Debug("Add new PBX client. CustomLicenseFlags={CustomLicenseFlags} (License={License}, LineCount={LineCount}, VideoCount={VideoCount}), NdiExtensionCount={NdiCount}, WebRTC={HasWebRTC}, Teams={HasTeams}, WhatsApp={HasWhatsApp}, Video={HasVideo}, Invitation={HasInvitation}",
                            userAgent, licenseInfo.License, licenseInfo.LineCount, licenseInfo.VideoCount, licenseInfo.NdiExtensionCount, licenseInfo.HasWebRTC, licenseInfo.HasTeams, licenseInfo.HasWhatsApp, licenseInfo.HasVideo, licenseInfo.HasWebRTCInvitationTool);

                        PbxClient newSIPClient = new PbxClient(id, accountIndex, studio, studios, ndiExtensionStudios, deviceName, remoteSipAddress, _sipTransport, LocalEndPoint.Address, licenseInfo, _logger);

                        SIPResponse okResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Ok, null);
                        tmpNoInviteTransaction.SendResponse(okResponse);

                        if (_internalClients.TryAdd(id, newSIPClient))
                        {
                            newSIPClient.RegistrationTimeout += OnClientRegistrationTimeout;
                            // Uses the same expiry choice as the receive handler: the first
                            // Contact's expires when positive, otherwise the Expires header; it
                            // was already checked against the 60 to 500 range when the request
                            // arrived.
                            newSIPClient.RestartRegistrationTimer(sipRequest.Header.Contact[0].Expires > 0 ? sipRequest.Header.Contact[0].Expires : sipRequest.Header.Expires);
                            ClientRegistered?.Invoke(newSIPClient);
                        }
                    }
                }
                else
                {
                    // A refused registration gets 500, with the caller's reason as the reason
                    // phrase.
                    SIPResponse errorResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.InternalServerError, reason);
                    tmpNoInviteTransaction.SendResponse(errorResponse);
                }

                // The held transaction is dropped in both branches, so a second call for the same
                // user finds nothing.
                _registrarTransactions.Remove(tmpNoInviteTransaction);
            }
        }

        public PbxTrafficRecorder GetTrafficRecorder()
        {
            return _trafficRecorder;
        }

        /// <summary>
        /// Retries until the Guid is not already a key in the client map.
        /// </summary>
        private Guid CreateNewClientId()
        {
            Guid newId;
            do
            {
                newId = Guid.NewGuid();
            } while (_internalClients.ContainsKey(newId));
            return newId;
        }

        /// <summary>
        /// Builds scheme:user@address:port from the From URI scheme, the To URI user and the
        /// request's remote endpoint, so it points to where the REGISTER came from rather than to
        /// its Contact.
        /// </summary>
        private string ParseSIPAddress(SIPRequest sipRequest)
        {
            return sipRequest.Header.From.FromURI.Scheme + ":" + sipRequest.Header.To.ToURI.User + "@" + sipRequest.RemoteSIPEndPoint.Address + ":" + sipRequest.RemoteSIPEndPoint.Port;
        }

        /// <summary>
        /// Matches on the From user, whereas registration reads the To user. A name that fails to
        /// decode leaves the index and studio at -1; clients are stored only after a successful
        /// decode, so none match in that case. Only a client whose default studio equals the
        /// decoded studio matches, and the first hit is returned.
        /// </summary>
        private bool TryGetRegisteredSipClientOfSipRequest(SIPRequest request, out IPbxClient client)
        {
            string sIPUserName = request.Header.From.FromURI.User;
            _ = DecodeSipAccount(sIPUserName, _accountSetup.UserNamePattern, out string deviceName, out int accountIndex, out int studio);

            IEnumerable<IPbxClient> sipClients = _internalClients.Values
                .Where(c => c.DeviceName.Equals(deviceName) && c.AccountIndex == accountIndex && c.DefaultStudio == studio);
            if (sipClients.Any())
            {
                client = sipClients.First();
                return true;
            }
            else
            {
                client = null;
                return false;
            }
        }

        /// <summary>
        /// The user name pattern needs all three placeholders because DecodeSipAccount reads each
        /// group; the password pattern needs only {AccountIndex}, and {Studio} is optional there.
        /// </summary>
        private bool AccountSetuptValid(SIPAccountSetup setup)
        {
            if (setup == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(setup.UserNamePattern) || string.IsNullOrEmpty(setup.PasswordPattern))
            {
                return false;
            }
            if (!(setup.UserNamePattern.Contains("{DeviceName}") && setup.UserNamePattern.Contains("{AccountIndex}") &&
                  setup.UserNamePattern.Contains("{Studio}") && setup.PasswordPattern.Contains("{AccountIndex}")))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns the pattern into an anchored regex by replacing placeholders with named groups;
        /// any other pattern text is inserted unescaped and is therefore read as regex syntax. For
        /// example, pattern {DeviceName}-{AccountIndex}-{Studio} and user deskA-12-3 give device
        /// deskA, index 12 and studio 3.
        /// </summary>
        private bool DecodeSipAccount(string sipUserName, string sipUserNamePattern, out string deviceName, out int accountIndex, out int studio)
        {
            deviceName = "";
            accountIndex = -1;
            studio = -1;

            string deviceNamePattern = @"(?<deviceNameGroup>.*)";
            // Accepts 0 through 255, also when written with leading zeros such as 07 or 007.
            string accountIndexPattern = @"(?<accIndexGroup>[01]?[0-9][0-9]?|2[0-4][0-9]|25[0-5])";
            // Accepts 0 through 10; because of the trailing $, a studio of 10 backtracks to the
            // second alternative.
            string studioPattern = @"(?<studioGroup>[0-9]|10)";

            Regex regex = new Regex("^" + sipUserNamePattern.Replace("{DeviceName}", deviceNamePattern).Replace("{AccountIndex}", accountIndexPattern).Replace("{Studio}", studioPattern) + "$");
            Match match = regex.Match(sipUserName);
            if (match.Success)
            {
                for (int i = 0; i < match.Groups.Count; i++)
                {
                    if (match.Groups[i].Name.Equals("deviceNameGroup"))
                    {
                        deviceName = match.Groups[i].Value;
                    }
                    else if (match.Groups[i].Name.Equals("accIndexGroup"))
                    {
                        // int.Parse cannot fail here, because the group holds only digits within
                        // the ranges above.
                        accountIndex = int.Parse(match.Groups[i].Value);
                    }
                    else if (match.Groups[i].Name.Equals("studioGroup"))
                    {
                        studio = int.Parse(match.Groups[i].Value);
                    }
                }
                // On a match, both values are set whenever the pattern holds both placeholders,
                // which the constructor's check enforces.
                return accountIndex > -1 && studio > -1;
            }
            _logger.Debug("Unable to decode user name {UserName}.", sipUserName);
            return false;
        }

        /// <summary>
        /// Traced with the example below: L01 sets bit 0x01, giving Professional, and leaves bit
        /// 0x04 clear, so there is no invitation tool; N09 gives LineCount 9, V08 gives VideoCount
        /// 8 and X01 gives NdiExtensionCount 1. With no T field, HasMcsTypeFlags stays false, so
        /// LicenseInfo falls back to WebRTC on and Teams only for Professional. A string that does
        /// not match leaves every property at its default.
        /// </summary>
        private void DecodeCustomLicenseFlags(string userAgent, out LicenseInfo licenseInfo)
        {
            // Example user agent: O75.L01.N09.V08.W00.X01
            licenseInfo = new LicenseInfo();
            // Field values are hexadecimal with at least two digits; the dots between fields are
            // unescaped and so match any single character; the X and T fields are optional and
            // trailing text is ignored.
            Regex regex = new Regex(@"^O(?<SoftwareApplication>[0-9a-fA-F]{2,}).L(?<LicenseFlags>[0-9a-fA-F]{2,}).N(?<LineLicenseCount>[0-9a-fA-F]{2,}).V(?<VideoLicenseCount>[0-9a-fA-F]{2,}).W(?<WebClientLicenseCount>[0-9a-fA-F]{2,})(.X)?(?<NdiLicenseCount>[0-9a-fA-F]{2,})?(.T)?(?<McsTypeFlags>[0-9a-fA-F]{2,})?.*$");
            Match match = regex.Match(userAgent);
            if (match.Success)
            {
                for (int i = 0; i < match.Groups.Count; i++)
                {
                    string value = match.Groups[i].Value;
                    
                    if (match.Groups[i].Name.Equals("SoftwareApplication"))
                    {
                        // variable unused
                    }
                    else if (match.Groups[i].Name.Equals("LicenseFlags"))
                    {
                        // Convert.ToInt16 with base 16 parses the hex text; more than four hex
                        // digits overflow and throw.
                        int licenseFlags = Convert.ToInt16(value, 16);

                        licenseInfo.License = DecodeLicenseFlags(licenseFlags);
                        licenseInfo.HasWebRTCInvitationTool = DecodeWebRTCInvitationToolLicenseFlag(licenseFlags);
                    }
                    else if (match.Groups[i].Name.Equals("LineLicenseCount"))
                    {
                        licenseInfo.LineCount = Convert.ToInt16(value, 16);
                    }
                    else if (match.Groups[i].Name.Equals("VideoLicenseCount"))
                    {
                        licenseInfo.VideoCount = Convert.ToInt16(value, 16);
                    }
                    else if (match.Groups[i].Name.Equals("WebClientLicenseCount"))
                    {
                        // variable unused
                    }
                    else if (match.Groups[i].Name.Equals("NdiLicenseCount") && !string.IsNullOrEmpty(value))
                    {
                        licenseInfo.NdiExtensionCount = Convert.ToInt16(value, 16);
                    }
                    else if (match.Groups[i].Name.Equals("McsTypeFlags") && !string.IsNullOrEmpty(value))
                    {
                        // Each low bit enables one feature: 1 WebRTC, 2 Teams, 4 WhatsApp, 8
                        // Video. For example, T03 enables WebRTC and Teams only, and setting
                        // HasMcsTypeFlags makes LicenseInfo use these bits instead of its
                        // defaults.
                        int mcsTypeFlags = Convert.ToInt16(value, 16);

                        licenseInfo.HasMcsTypeFlags = true;
                        licenseInfo.HasWebRTC = (mcsTypeFlags & 0b0001) != 0;
                        licenseInfo.HasTeams = (mcsTypeFlags & 0b0010) != 0;
                        licenseInfo.HasWhatsApp = (mcsTypeFlags & 0b0100) != 0;
                        licenseInfo.HasVideo = (mcsTypeFlags & 0b1000) != 0;
                    }
                }
            }
        }

        /// <summary>
        /// Only bit 0x01 is read: set gives Professional and clear gives Standard; for example,
        /// 0x05 is Professional and 0x04 is Standard.
        /// </summary>
        private Domain.Enums.BravoToLicense DecodeLicenseFlags(int licenseFlags)
        {
            if ((licenseFlags & 0x01) != 0)
            {
                return Domain.Enums.BravoToLicense.Professional;
            }
            return Domain.Enums.BravoToLicense.Standard;
        }

        /// <summary>
        /// Reads bit 0x04 of the same flags; for example, 0x05 sets it and 0x01 does not.
        /// </summary>
        private bool DecodeWebRTCInvitationToolLicenseFlag(int licenseFlags)
        {
            if ((licenseFlags & 0x04) != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends outside any transaction and is used for the stateless rejections; it logs only
        /// when the send does not return Success.
        /// </summary>
        private async Task SendResponse(SIPResponse response)
        {
            SocketError result = await _sipTransport.SendResponseAsync(response);
            if (result != SocketError.Success)
            {
                _logger.Verbose("SIP Response {Response} sent. Result: {Result}.", response.ShortDescription, result);
            }
        }

        /// <summary>
        /// Subscribed per client in SendFinalRegisterResponse; a timeout takes the same path as an
        /// explicit removal, including the ClientRemoved event.
        /// </summary>
        private void OnClientRegistrationTimeout(Guid id)
        {
            RemoveInternalSIPClient(id);
        }

        #region SIP Event Handler

        /// <summary>
        /// Only REGISTER, INVITE, CANCEL and BYE are handled here; ACK is handled through
        /// OnSIPRequestInTraceEvent, and other methods get no response from this handler.
        /// </summary>
        private async Task OnSIPTransportRequestReceived(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            if (sipRequest.Method == SIPMethodsEnum.REGISTER)
            {
                // Malformed REGISTERs are answered 400 statelessly, with the checks made in this
                // order: missing To, empty To user, missing Contact.
                if (sipRequest.Header.To == null)
                {
                    _logger.Warning("Bad register request, To header from {RemoteEp} is missing.", remoteEndPoint.ToString());

                    SIPResponse badRequestResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.BadRequest, "Empty To header");
                    await SendResponse(badRequestResponse);
                }
                else if (sipRequest.Header.To.ToURI.User.IsNullOrBlank())
                {
                    _logger.Warning("Bad register request, user name in To header from {RemoteEp} is missing.", remoteEndPoint.ToString());

                    SIPResponse badRequestResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.BadRequest, "Empty user name in To header");
                    await SendResponse(badRequestResponse);
                }
                else if (sipRequest.Header.Contact == null || sipRequest.Header.Contact.Count == 0)
                {
                    _logger.Warning("Bad register request, Contact header from {RemoteEp} is missing.", remoteEndPoint.ToString());

                    SIPResponse badRequestResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.BadRequest, "Empty Contect header");
                    await SendResponse(badRequestResponse);
                }
                else
                {
                    // The first Contact's expires wins when positive, otherwise the Expires header
                    // is used. For example, Contact expires 120 gives 120, which is accepted;
                    // Contact expires 0 with Expires 3600 gives 3600, which is refused as above
                    // 500.
                    long expiry = sipRequest.Header.Contact[0].Expires > 0 ? sipRequest.Header.Contact[0].Expires : sipRequest.Header.Expires;

                    // A REGISTER whose expiry works out to 0 also lands here, so it removes the
                    // matching client and is answered 423 with Expires 0.
                    if (expiry < MIN_REGISTRATION_TIMEOUT || expiry > MAX_REGISTRATION_TIMEOUT)
                    {
                        _logger.Information("Interval too brief request, expiration value {Expiry} not between {MinExpiry} and {MaxExpiry} ({RemoteEp}).", expiry, MIN_REGISTRATION_TIMEOUT, MAX_REGISTRATION_TIMEOUT, remoteEndPoint);

                        if (TryGetRegisteredSipClientOfSipRequest(sipRequest, out IPbxClient client))
                        {
                            RemoveInternalSIPClient(client.Id);
                        }

                        SIPResponse badRegisterResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.IntervalTooBrief, $"Expiration value must be between {MIN_REGISTRATION_TIMEOUT} and {MAX_REGISTRATION_TIMEOUT}");
                        badRegisterResponse.Header.Expires = 0;

                        await SendResponse(badRegisterResponse);
                    }
                    else if (!_allowAllRegistrations)
                    {
                        _logger.Verbose("PBX registrations are currently not allowed (Remote: {RemoteEp}, Username: {UserName}).", sipRequest.RemoteSIPEndPoint, sipRequest.Header.To.ToURI.User);

                        SIPResponse denyRegisterResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.ServiceUnavailable, "Registrations are currently not allowed");
                        await SendResponse(denyRegisterResponse);
                    }
                    else
                    {
                        string sIPUserName = sipRequest.Header.To.ToURI.User;
                        // A server transaction is made for every REGISTER past this point, so its
                        // response can be sent later by SendFinalRegisterResponse.
                        SIPNonInviteTransaction tmpNoInviteTransaction = new SIPNonInviteTransaction(_sipTransport, sipRequest, remoteEndPoint);

                        bool validSipUserName = DecodeSipAccount(sIPUserName, _accountSetup.UserNamePattern, out string deviceName, out int accountIndex, out int studio);
                        if (validSipUserName)
                        {
                            // The password is the password pattern with {AccountIndex} and
                            // {Studio} replaced, and the device name is not substituted; for
                            // example, pattern pw{AccountIndex} for index 12 gives pw12.
                            string password = _accountSetup.PasswordPattern.Replace("{AccountIndex}", accountIndex.ToString()).Replace("{Studio}", studio.ToString());
                            ISIPAccount sipUser = new SIPAccount() { SIPUsername = sIPUserName, SIPPassword = password };
                            // Checks the request's digest against the derived password; a request
                            // without credentials fails and gets the challenge built below.
                            SIPRequestAuthenticationResult result = SIPRequestAuthenticator.AuthenticateSIPRequest(localSIPEndPoint, remoteEndPoint, sipRequest, sipUser);
                            if (result.Authenticated == false)
                            {
                                SIPResponse response = SIPResponse.GetResponse(sipRequest, result.ErrorResponse, null);

                                if (result.AuthenticationRequiredHeader != null)
                                {
                                    // The challenge's qop is set to auth-garvidex before the
                                    // header is added to the error response.
                                    result.AuthenticationRequiredHeader.SIPDigest.Qop = "auth-garvidex";
                                    response.Header.AuthenticationHeaders.Add(result.AuthenticationRequiredHeader);
                                }
                                else
                                {
                                    _logger.Warning("Authentication header is null.");
                                }

                                tmpNoInviteTransaction.SendResponse(response);
                            }
                            else
                            {
                                // A refresh from the same device, account and default studio is
                                // accepted at once with 200 OK, a timer restart and replaced
                                // studio lists; the events are raised only when an update reports
                                // a change.
                                if (TryGetRegisteredSipClientOfSipRequest(sipRequest, out IPbxClient client))
                                {
                                    SIPResponse okResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Ok, null);
                                    tmpNoInviteTransaction.SendResponse(okResponse);

                                    client.RestartRegistrationTimer(expiry);

                                    List<int> studios = sipRequest.Header.GarvidexStudioList?.Studios;
                                    if (studios == null)
                                    {
                                        studios = new List<int> { studio };
                                    }

                                    if (client.UpdateAllStudios(studios))
                                    {
                                        ClientStudiosUpdated?.Invoke(client.Id);
                                    }

                                    List<int> ndiExtensionStudios = sipRequest.Header.GarvidexNdiExtensionStudios?.Studios ?? new List<int>();

                                    if (client.UpdateNdiExtensionStudios(ndiExtensionStudios))
                                    {
                                        ClientNdiExtensionStudiosUpdated?.Invoke(client.Id);
                                    }
                                }
                                else if (_internalClients.Values.Any(c => c.DeviceName.Equals(deviceName) && c.AccountIndex == accountIndex))
                                {
                                    _logger.Debug("Account {AccountIndex} of device {DeviceName} is already registered.", accountIndex, deviceName);

                                    SIPResponse forbiddenResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Forbidden, null);
                                    tmpNoInviteTransaction.SendResponse(forbiddenResponse);
                                }
                                else
                                {
                                    _logger.Verbose("Try add new SIP user {UserName}.", sIPUserName);

                                    // Held without a response until SendFinalRegisterResponse;
                                    // only the user name's studio is passed here, while the studio
                                    // list header is read when the client is created.
                                    _registrarTransactions.Add(tmpNoInviteTransaction);

                                    ClientTriesRegistering?.Invoke(deviceName, new List<int> { studio }, accountIndex, sipRequest.Header.To.ToURI.User);
                                }
                            }
                        }
                        else
                        {
                            _logger.Debug("Registration forbidden, user name {UserName} invalid ({RemoteEp}).", sIPUserName, remoteEndPoint.ToString());

                            SIPResponse forbiddenResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Forbidden, null);
                            tmpNoInviteTransaction.SendResponse(forbiddenResponse);
                        }
                    }
                }
            }
            else if (sipRequest.Method == SIPMethodsEnum.INVITE || sipRequest.Method == SIPMethodsEnum.CANCEL || sipRequest.Method == SIPMethodsEnum.BYE)
            {
                // Requests whose From user matches no registered client are dropped without a
                // response.
                if (TryGetRegisteredSipClientOfSipRequest(sipRequest, out IPbxClient sipClient))
                {
                    await sipClient.ProcessIncomingRequest(localSIPEndPoint, remoteEndPoint, sipRequest);
                }
            }
        }

        /// <summary>
        /// ACKs reach the matched client through this trace event rather than through
        /// OnSIPTransportRequestReceived.
        /// </summary>
        private void OnSIPRequestInTraceEvent(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            if (sipRequest.Method == SIPMethodsEnum.ACK
                && TryGetRegisteredSipClientOfSipRequest(sipRequest, out IPbxClient sipClient))
            {
                sipClient.ProcessIncomingRequest(localSIPEndPoint, remoteEndPoint, sipRequest);
            }
        }

        #endregion
    }
}
