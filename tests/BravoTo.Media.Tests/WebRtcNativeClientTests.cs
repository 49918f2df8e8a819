/*
 * Drives WebRtcNativeClient through its event-based signalling in two loopback cases. In the
 * first, the client offers and is answered with its own offer, then sends audio and video and
 * reports the counts. In the second, the client answers a hand-written audio-only offer. Each
 * event completes a TaskCompletionSource that the test awaits within a ten-second limit.
 */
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

            // Both flags are set here, and the offer is expected to hold both an audio and a video
            // section.
            client.CreateOffer(true, true);
            var (type, sdp) = await offer.Task.WaitAsync(Timeout);
            Assert.Equal("offer", type);
            Assert.Contains("m=audio ", sdp);
            Assert.Contains("m=video ", sdp);

            // The client's own offer comes back as the answer, with setup changed from actpass,
            // which an answer may not carry, to active so that the DTLS roles are fixed.
            client.SetDescription("answer", sdp.Replace("a=setup:actpass", "a=setup:active"));
            await connected.Task.WaitAsync(Timeout);

            // A 4×2 I420 frame is 8 Y bytes plus 2 U and 2 V bytes, 12 in all; the contents are
            // left as allocated.
            var frame = Marshal.AllocHGlobal(4 * 2 * 3 / 2);
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    // Each packet is 480 samples of 16 bits, so three packets give 3 × 960 = 2880
                    // bytes.
                    client.SendAudio(new short[480]);
                    // Three 12-byte frames make the 36 video bytes expected below.
                    client.SendI420Video(frame, 12, 4, 2, 4);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(frame);
            }
            var deadline = DateTime.UtcNow + Timeout;
            // Polls every 100 ms until three frames are counted or the deadline passes, then takes
            // a fresh snapshot for the assertions.
            while (client.GetStats().OutboundVideoStats.FramesSent < 3 && DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }
            var stats = client.GetStats();
            Assert.Equal((3u, 2880ul), (stats.OutboundAudioStats.PacketsSent, stats.OutboundAudioStats.BytesSent));
            Assert.Equal((3u, 36ul, 4u), (stats.OutboundVideoStats.FramesSent, stats.OutboundVideoStats.BytesSent, stats.OutboundVideoStats.FrameWidth));

            // Close must lead to the Disconnected event the test then waits for.
            client.Close();
            await disconnected.Task.WaitAsync(Timeout);
        }

        [Fact]
        public async Task RemoteOfferIsAnsweredWithItsFirstCodecAndConnects()
        {
            using var client = new WebRtcNativeClient();
            var answer = new TaskCompletionSource<(string Type, string Sdp)>(TaskCreationOptions.RunContinuationsAsynchronously);
            var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            client.Description += (type, sdp) => answer.TrySetResult((type, sdp));
            client.Connected += () => connected.TrySetResult();

            // The offer lists Opus (111) before PCMU (0). The answer keeps only 111, echoes the
            // BUNDLE group and mid, and has no video section because none was offered.
            client.SetDescription("offer", "v=0\r\no=- 1 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\na=group:BUNDLE audio\r\n"
                + "m=audio 9 UDP/TLS/RTP/SAVPF 111 0\r\nc=IN IP4 0.0.0.0\r\na=mid:audio\r\na=rtpmap:111 opus/48000/2\r\na=rtpmap:0 PCMU/8000\r\n");

            var (type, sdp) = await answer.Task.WaitAsync(Timeout);
            await connected.Task.WaitAsync(Timeout);
            Assert.Equal("answer", type);
            Assert.Contains("a=group:BUNDLE audio\r\n", sdp);
            Assert.Contains("m=audio 9 UDP/TLS/RTP/SAVPF 111\r\n", sdp);
            Assert.Contains("a=mid:audio\r\n", sdp);
            Assert.Contains("a=rtpmap:111 opus/48000/2\r\n", sdp);
            Assert.DoesNotContain("m=video", sdp);
        }
    }
}
