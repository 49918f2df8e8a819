/*
 * Registration tests for the PBX. They cover the digest challenge and acceptance with licence and
 * studio data, refusal for a wrong password or when the app side denies, and removal of a client
 * by unregistering or by letting its registration expire. They use PbxTestBed's hand-written
 * REGISTERs so expiry, digest user and extra headers can be chosen per request. The PBX is
 * observed through its ClientRegistered and ClientRemoved events, GetInternalClients and the bed's
 * TriedUsers.
 */
using BravoTo.Module.Domain.Enums;
using BravoTo.Module.GarvidexTHPbx;
using BravoTo.Module.GarvidexTHPbx.Client;
using SIPSorcery.SIP;

namespace BravoTo.Pbx.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public async Task Register_IsChallengedThenAcceptedWithLicenceAndStudios()
        {
            using var bed = new PbxTestBed();
            var registered = new TaskCompletionSource<IPbxClient>(TaskCreationOptions.RunContinuationsAsynchronously);
            bed.Pbx.ClientRegistered += c => registered.TrySetResult(c);

            // Without credentials the PBX challenges with its own qop value and does not consult
            // the app side yet.
            var challenged = await bed.Register("Studio1_2_1", null, null, 120);
            Assert.Equal(SIPResponseStatusCodesEnum.Unauthorised, challenged.Status);
            var challenge = challenged.Header.AuthenticationHeaders.Single().SIPDigest;
            Assert.Equal("auth-garvidex", challenge.Qop);
            Assert.Empty(bed.TriedUsers);

            // The licence string travels in the digest user name.
            var accepted = await bed.Register("Studio1_2_1", "O75.L05.N09.V08.W00.X02.T05", "secret2", 120, challenge,
                "StudioList: 1,3\r\nNdiExtensionStudios: 4,5,6\r\n");
            Assert.Equal(SIPResponseStatusCodesEnum.Ok, accepted.Status);
            // The app side is asked exactly once, and only after authentication passed.
            Assert.Equal(new[] { "Studio1_2_1" }, bed.TriedUsers);

            var client = await registered.Task.WaitAsync(PbxTestBed.Timeout);
            // DeviceName, AccountIndex and DefaultStudio come from splitting Studio1_2_1 by the
            // bed's user name pattern; AllStudios comes from the StudioList header.
            Assert.Equal("Studio1", client.DeviceName);
            Assert.Equal(2, client.AccountIndex);
            Assert.Equal(1, client.DefaultStudio);
            Assert.Equal(new[] { 1, 3 }, client.AllStudios);
            // Three NDI extension studios are sent but two come back, the same number as the
            // licence's NdiExtensionCount asserted below.
            Assert.Equal(new[] { 4, 5 }, client.NdiExtensionStudios);
            var licence = client.LicenseInfo;
            Assert.Equal(BravoToLicense.Professional, licence.License);
            Assert.True(licence.HasWebRTCInvitationTool);
            Assert.Equal(9, licence.LineCount);
            Assert.Equal(8, licence.VideoCount);
            Assert.Equal(2, licence.NdiExtensionCount);
            Assert.True(licence.EnableWebRtc);
            Assert.False(licence.EnableMicrosoftTeams);
            Assert.True(licence.EnableWhatsApp);
            Assert.Single(bed.Pbx.GetInternalClients());
        }

        [Fact]
        public async Task Register_IsRefusedWhenAppDeniesOrPasswordIsWrong()
        {
            using var bed = new PbxTestBed();

            // Password secret2 does not match account index 1's secret1, so the retry is refused
            // 401 and the app side is never asked.
            var wrongPassword = await bed.RegisterWithChallenge("Studio1_1_1", "Studio1_1_1", "secret2");
            Assert.Equal(SIPResponseStatusCodesEnum.Unauthorised, wrongPassword.Status);
            Assert.Empty(bed.TriedUsers);

            bed.AllowRegistrations = false;
            var denied = await bed.RegisterWithChallenge("Studio1_1_1", "Studio1_1_1", "secret1");
            // With valid credentials the app side is asked and refuses; its reason text comes back
            // as the reason phrase of a 500 response.
            Assert.Equal(SIPResponseStatusCodesEnum.InternalServerError, denied.Status);
            Assert.Equal("Unknown device", denied.ReasonPhrase);
            Assert.Empty(bed.Pbx.GetInternalClients());
        }

        [Fact]
        public async Task Register_UnregisterAndExpiryRemoveTheClient()
        {
            using var bed = new PbxTestBed();
            var removed = new List<(Guid Id, string Device)>();
            var removedSignal = new SemaphoreSlim(0);
            // The handler may run on a PBX thread, so the list is locked. The semaphore is
            // released once per removal, so each wait below consumes exactly one removal.
            bed.Pbx.ClientRemoved += (id, acc, studios, device) => { lock (removed) removed.Add((id, device)); removedSignal.Release(); };

            var line = await bed.RegisterLine("Studio1_1_1", "secret1");
            // An expires of 0 without credentials: the PBX answers 423 Interval Too Brief, yet it
            // still removes the client and raises ClientRemoved.
            var unregister = await bed.Register("Studio1_1_1", null, null, 0);
            Assert.Equal(SIPResponseStatusCodesEnum.IntervalTooBrief, unregister.Status);
            Assert.True(await removedSignal.WaitAsync(PbxTestBed.Timeout));
            Assert.Equal((line.Id, "Studio1"), removed[0]);

            // The line stops re-registering: its registration runs out.
            line = await bed.RegisterLine("Studio1_1_1", "secret1");
            // Restarting the timer with 1 lets the registration run out without another REGISTER,
            // which has to remove the newly registered client.
            line.RestartRegistrationTimer(1);
            Assert.True(await removedSignal.WaitAsync(PbxTestBed.Timeout));
            Assert.Equal(line.Id, removed[1].Id);
            Assert.Empty(bed.Pbx.GetInternalClients());
        }
    }
}
