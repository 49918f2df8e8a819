/*
 * Connects SignalR clients to two hubs of an in-process host. On the WebRTC hub, a guest joining
 * with a malformed link or with no WebRTC server configured receives a `HangUp` call carrying the
 * matching reason. On the hybrid video signaling hub, a client that sends its name and lines shows
 * up in `HybridVideoWebRtcManager` and is removed after it disconnects.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.VideoStreaming;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace BravoTo.WebHost.Tests
{
    public class HubTests
    {
        /// <summary>
        /// Bounds both the wait for `HangUp` calls and the wait for the client to be removed.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private static HubConnection Connect(HostRun run, string path)
        {
            // Resolves the hub path against the host's loopback address. The connection is built
            // but not started.
            return new HubConnectionBuilder().WithUrl(new Uri(run.Client.BaseAddress, path)).Build();
        }

        [Fact]
        public async Task WebRtcGuest_JoiningWithoutUsableLink_IsHungUpWithTheReason()
        {
            await using var run = await HostRun.Start();
            // A device is stored so that a well-formed session link can be built for its id below.
            await run.Configuration.SetHybridDeviceSettings(new HybridDeviceSettingsModel { DeviceName = "Desk1", DeviceType = HybridDeviceType.MAGIC_TH2_PLUS });
            string deviceId = await run.Configuration.GetHybridDeviceIdFromDeviceName("Desk1");

            await using var hub = Connect(run, "/webRtcHub");
            // A blocking collection lets the test thread wait, with a timeout, for reasons pushed
            // by the hub callback.
            var reasons = new System.Collections.Concurrent.BlockingCollection<WebRtcHangUpReason>();
            // The handler is registered before `StartAsync` so no `HangUp` call can arrive
            // unhandled.
            hub.On<WebRtcHangUpReason>("HangUp", reasons.Add);
            await hub.StartAsync();

            await hub.InvokeAsync("JoinCall", "not-a-link", "test");
            Assert.True(reasons.TryTake(out var reason, Timeout));
            Assert.Equal(WebRtcHangUpReason.IncorrectLinkFormat, reason);

            // A well-formed link while no WebRTC server is configured.
            string id = Uri.UnescapeDataString(run.Configuration.BuildWebRtcSessionLink("", "link1", deviceId, 1).Split("id=")[1]);
            await hub.InvokeAsync("JoinCall", id, "test");
            Assert.True(reasons.TryTake(out reason, Timeout));
            // A fresh content root has no WebRTC server configured, so the well-formed link is
            // refused with a different reason.
            Assert.Equal(WebRtcHangUpReason.WebRtcNotAvailable, reason);
        }

        [Fact]
        public async Task HybridClient_AnnouncingItsLines_IsListedWithThem_UntilItDisconnects()
        {
            await using var run = await HostRun.Start();
            var manager = run.Services.GetRequiredService<HybridVideoWebRtcManager>();

            // Not `await using`, because the connection is disposed in the middle of the test to
            // trigger the disconnect.
            var hub = Connect(run, "/hybridVideoWebRtcSignalingHub");
            await hub.StartAsync();
            await hub.InvokeAsync("SetClientName", "Studio PC");
            await hub.InvokeAsync("UpdateLines", new short[] { 0, 2 }, 1, "Desk1");

            // `Assert.Single` also returns the one client for the checks that follow.
            var client = Assert.Single(manager.GetClients());
            Assert.Equal("Studio PC", client.ClientName);
            Assert.Equal("Desk1", client.DeviceName);
            Assert.Equal(new short[] { 0, 2 }, client.RegisteredLines);

            // Removal after a disconnect does not happen at once, so the list is polled every 20
            // ms until it is empty or the timeout passes.
            await hub.DisposeAsync();
            var deadline = DateTime.UtcNow + Timeout;
            while (manager.GetClients().Any() && DateTime.UtcNow < deadline)
                await Task.Delay(20);
            Assert.Empty(manager.GetClients());
        }
    }
}
