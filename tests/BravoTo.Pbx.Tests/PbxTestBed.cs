/*
 * Test fixture that starts a PBX on a free loopback UDP port, plus a separate SIPSorcery transport
 * standing in for the hybrid device, and lets tests register lines against it. Register writes
 * each REGISTER by hand so tests control the digest user, expiry and extra headers.
 * RegisterWithChallenge runs the 401 round and the authenticated retry, and RegisterLine also
 * waits for the PBX's ClientRegistered event. All REGISTERs from one bed share a Call-ID with a
 * rising CSeq, so they read as one device refreshing its binding. The app side of the PBX is
 * simulated by the ClientTriesRegistering handler, whose answer AllowRegistrations decides and
 * whose calls TriedUsers records.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BravoTo.Module.GarvidexTHPbx;
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.GarvidexTHPbx.Models;
using Serilog;
using SIPSorcery.SIP;

namespace BravoTo.Pbx.Tests
{
    /// <summary>
    /// A PBX on 127.0.0.1 and a hybrid device line on its own SIP transport, both on free ports.
    /// The app side answers ClientTriesRegistering with <see cref="AllowRegistrations"/>.
    /// </summary>
    internal sealed class PbxTestBed : IDisposable
    {
        /// <summary>
        /// Shared wait limit, so a lost event fails the test after ten seconds instead of hanging
        /// it.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// One Call-ID for the bed's whole life; together with _cseq, incremented per request,
        /// later REGISTERs continue the same registration.
        /// </summary>
        private readonly string _callId = Guid.NewGuid().ToString("N");
        private int _cseq;

        public Module.GarvidexTHPbx.Pbx Pbx { get; }
        public IPEndPoint PbxEndPoint { get; }
        public SIPTransport DeviceTransport { get; }
        public IPEndPoint DeviceEndPoint { get; }
        public bool AllowRegistrations { get; set; } = true;
        public List<string> TriedUsers { get; } = new List<string>();

        public PbxTestBed()
        {
            PbxEndPoint = new IPEndPoint(IPAddress.Loopback, FreeUdpPort());
            // The patterns tie user names to accounts: Studio1_2_1 splits into device Studio1,
            // account index 2 and studio 1, and its expected password is secret2.
            var setup = new SIPAccountSetup { UserNamePattern = "{DeviceName}_{AccountIndex}_{Studio}", PasswordPattern = "secret{AccountIndex}" };
            Pbx = new Module.GarvidexTHPbx.Pbx(PbxEndPoint, setup, new LoggerConfiguration().CreateLogger());
            // RegistrationTests shows this runs only after the digest check passes (no entry after
            // a 401); the final response it sends decides between 200 OK and a refusal carrying
            // the reason text.
            Pbx.ClientTriesRegistering += (deviceName, studios, accountIndex, user) =>
            {
                TriedUsers.Add(user);
                Pbx.SendFinalRegisterResponse(user, AllowRegistrations, AllowRegistrations ? null : "Unknown device");
            };

            DeviceTransport = new SIPTransport();
            // Port 0 lets the OS pick a free port; ListeningEndPoint then reports the real one,
            // which goes into the Via and Contact headers.
            var channel = new SIPUDPChannel(new IPEndPoint(IPAddress.Loopback, 0));
            DeviceTransport.AddSIPChannel(channel);
            DeviceEndPoint = channel.ListeningEndPoint;
        }

        /// <summary>
        /// Binds a throwaway UDP socket to port 0 to learn a port the OS has free, then releases it
        /// so the PBX can bind that port.
        /// </summary>
        public static int FreeUdpPort()
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }

        /// <summary>Sends one REGISTER; with a challenge it carries digest credentials for it.</summary>
        public Task<SIPResponse> Register(string user, string digestUser, string password, long expires,
            SIPAuthorisationDigest challenge = null, string extraHeaders = "")
        {
            string uri = $"sip:{PbxEndPoint}";
            var sb = new StringBuilder();
            sb.Append($"REGISTER {uri} SIP/2.0\r\n");
            // A new z9hG4bK branch for every request gives each REGISTER its own transaction id.
            sb.Append($"Via: SIP/2.0/UDP {DeviceEndPoint};branch=z9hG4bK{Guid.NewGuid():N}\r\n");
            sb.Append($"From: <sip:{user}@{PbxEndPoint.Address}>;tag=dev1\r\n");
            sb.Append($"To: <sip:{user}@{PbxEndPoint.Address}>\r\n");
            sb.Append($"Call-ID: {_callId}\r\n");
            sb.Append($"CSeq: {++_cseq} REGISTER\r\n");
            // The expires parameter sets the binding lifetime in seconds; 0 asks the PBX to remove
            // the binding.
            sb.Append($"Contact: <sip:{user}@{DeviceEndPoint}>;expires={expires}\r\n");
            sb.Append(extraHeaders);
            if (challenge != null)
            {
                const string cnonce = "4f1a2b3c";
                string ha1 = Md5($"{digestUser}:{challenge.Realm}:{password}");
                string ha2 = Md5($"REGISTER:{uri}");
                string response = Md5($"{ha1}:{challenge.Nonce}:00000001:{cnonce}:{challenge.Qop}:{ha2}");
                sb.Append($"Authorization: Digest username=\"{digestUser}\",realm=\"{challenge.Realm}\",nonce=\"{challenge.Nonce}\",uri=\"{uri}\",response=\"{response}\",algorithm=MD5,qop={challenge.Qop},nc=00000001,cnonce=\"{cnonce}\"\r\n");
            }
            sb.Append("Content-Length: 0\r\n\r\n");
            // The text is parsed back into a SIPRequest and sent from the device transport; the
            // task yields the PBX's response.
            return DeviceTransport.SendRequestAndWaitAsync(PbxEndPoint, SIPRequest.ParseSIPRequest(sb.ToString()));
        }

        /// <summary>REGISTER, answer the challenge, and return the second response.</summary>
        public async Task<SIPResponse> RegisterWithChallenge(string user, string digestUser, string password, string extraHeaders = "")
        {
            // The first REGISTER carries no credentials, so it must be answered 401 with exactly
            // one digest challenge, which Single enforces.
            var challenged = await Register(user, digestUser, password, 120, null, extraHeaders);
            Assert.Equal(SIPResponseStatusCodesEnum.Unauthorised, challenged.Status);
            var challenge = challenged.Header.AuthenticationHeaders.Single().SIPDigest;
            return await Register(user, digestUser, password, 120, challenge, extraHeaders);
        }

        /// <summary>Registers line <paramref name="user"/> and returns the PBX client the app gets.</summary>
        public async Task<IPbxClient> RegisterLine(string user, string password, string extraHeaders = "")
        {
            var registered = new TaskCompletionSource<IPbxClient>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before registering so ClientRegistered cannot fire before
            // anyone listens. It is detached in finally so later registrations on the same bed do
            // not reach this source.
            PbxFunctionDelegates.PbxClientRegisteredDelegate handler = c => registered.TrySetResult(c);
            Pbx.ClientRegistered += handler;
            try
            {
                var response = await RegisterWithChallenge(user, user, password, extraHeaders);
                Assert.Equal(SIPResponseStatusCodesEnum.Ok, response.Status);
                return await registered.Task.WaitAsync(Timeout);
            }
            finally
            {
                Pbx.ClientRegistered -= handler;
            }
        }

        /// <summary>
        /// Returns the lower-case hex MD5 used for HA1, HA2 and the digest response.
        /// </summary>
        private static string Md5(string value)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        }

        public void Dispose()
        {
            // Closes the PBX, then the device transport; each test creates its own bed with using.
            Pbx.Dispose();
            DeviceTransport.Shutdown();
        }
    }
}
