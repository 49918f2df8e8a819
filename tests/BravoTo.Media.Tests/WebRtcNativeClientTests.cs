using BravoTo.Module.WebRtc;
using System.Runtime.InteropServices;
using Xunit;

namespace BravoTo.Media.Tests
{
    public class WebRtcNativeClientTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        [Fact]
        public async Task OfferAnswerConnectsSendsCountsAndCloses()
        {
            using var client = new WebRtcNativeClient();
            var offer = new TaskCompletionSource<(string Type, string Sdp)>(TaskCreationOptions.RunContinuationsAsynchronously);
            var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            client.Description += (type, sdp) => offer.TrySetResult((type, sdp));
            client.Connected += () => connected.TrySetResult();
            client.Disconnected += () => disconnected.TrySetResult();

            client.CreateOffer(true, true);
            var (type, sdp) = await offer.Task.WaitAsync(Timeout);
            Assert.Equal("offer", type);
            Assert.Contains("m=audio ", sdp);
            Assert.Contains("m=video ", sdp);

            client.SetDescription("answer", sdp.Replace("a=setup:actpass", "a=setup:active"));
            await connected.Task.WaitAsync(Timeout);

            var frame = Marshal.AllocHGlobal(4 * 2 * 3 / 2);
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    client.SendAudio(new short[480]);
                    client.SendI420Video(frame, 12, 4, 2, 4);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(frame);
            }
            var deadline = DateTime.UtcNow + Timeout;
            while (client.GetStats().OutboundVideoStats.FramesSent < 3 && DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }
            var stats = client.GetStats();
            Assert.Equal((3u, 2880ul), (stats.OutboundAudioStats.PacketsSent, stats.OutboundAudioStats.BytesSent));
            Assert.Equal((3u, 36ul, 4u), (stats.OutboundVideoStats.FramesSent, stats.OutboundVideoStats.BytesSent, stats.OutboundVideoStats.FrameWidth));

            client.Close();
            await disconnected.Task.WaitAsync(Timeout);
        }
    }
}
