/*
 * Unit tests for the Microsoft Teams bot module that run without a Teams service or media
 * platform. Join-URL parsing and TimingEventHandler are tested directly. MetricsCollector and
 * TeamsBotMediaStream get their audio, video and session interfaces faked through FakeSocket,
 * whose Answer delegates supply results and whose Raise delivers platform events.
 * TeamsBot.Initialize is expected to fail and leave the bot refusing requests. Private helpers
 * build the fakes, tick MetricsCollector by reflection, count timer ticks, capture Serilog and
 * Graph log events, and supply media buffers in unmanaged memory that record their disposal.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using BravoTo.Module.MicrosoftTeamsBot.Bot;
using BravoTo.Module.MicrosoftTeamsBot.Helpers;
using BravoTo.Module.MicrosoftTeamsBot.Models;
using Microsoft.Graph.Communications.Calls.Media;
using Microsoft.Graph.Communications.Common.Telemetry;
using Microsoft.Graph.Communications.Core.Exceptions;
using Microsoft.Graph.Contracts;
using Microsoft.Graph.Models;
using Microsoft.Skype.Bots.Media;
using Xunit;

namespace BravoTo.TeamsBot.Tests
{
    public class TeamsBotTests
    {
        private const string TenantId = "11111111-2222-3333-4444-555555555555";
        private const string OrganizerId = "66666666-7777-8888-9999-000000000000";
        /// <summary>
        /// The context query parameter is URL-encoded JSON holding the tenant and organizer ids, so
        /// both can be recovered from the link alone.
        /// </summary>
        private const string JoinUrl = "https://teams.microsoft.com/l/meetup-join/19%3ameeting_NjA4ZGQ5YjEtZmM3Yy00YjE4%40thread.v2/0"
            + "?context=%7b%22Tid%22%3a%22" + TenantId + "%22%2c%22Oid%22%3a%22" + OrganizerId + "%22%7d";

        [Fact]
        public void ParseJoinUrl_GivesMeetingChatAndOrganizerWithTenant()
        {
            var (chatInfo, meetingInfo) = OnlineMeetingHelper.ParseJoinUrl(JoinUrl);

            // The thread id comes back URL-decoded from its path segment, and the trailing 0
            // becomes the message id.
            Assert.Equal("19:meeting_NjA4ZGQ5YjEtZmM3Yy00YjE4@thread.v2", chatInfo.ThreadId);
            Assert.Equal("0", chatInfo.MessageId);
            // TeamsBot.JoinOnlineMeetingAsync reads the tenant this way.
            var organizer = Assert.IsType<OrganizerMeetingInfo>(meetingInfo).Organizer;
            Assert.Equal(OrganizerId, organizer.User.Id);
            Assert.Equal(TenantId, organizer.GetPrimaryIdentity()?.GetTenantId());
        }

        [Fact]
        public void IsMeetingJoinUrl_TellsJoinUrlFromCallId()
        {
            var callId = "3c1f0b00-4f4a-4b5e-9c0e-2a8d1c7e6f11";

            Assert.True(OnlineMeetingHelper.IsMeetingJoinUrl(JoinUrl));
            Assert.False(OnlineMeetingHelper.IsMeetingJoinUrl(callId));
            // A bare call id is not a join URL, and parsing it throws ArgumentException rather
            // than returning empty info.
            Assert.Throws<ArgumentException>(() => OnlineMeetingHelper.ParseJoinUrl(callId));
        }

        [Fact]
        public async Task TimingEventHandler_KeepsFiringAfterFailedTickAndLogsIt()
        {
            var logger = new GraphLogger("test");
            var errorLogged = new TaskCompletionSource<LogEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only error-level events complete the source; the logged message must then name the
            // failing handler type.
            logger.Subscribe(new LogObserver(e => { if (e.Level == System.Diagnostics.TraceLevel.Error) errorLogged.TrySetResult(e); }));

            using var handler = new TickProbe(logger);

            // WhenAny against a 10 s delay caps each wait; the returned task must be the awaited
            // one, not the delay.
            Assert.Equal(handler.Fired.Task, await Task.WhenAny(handler.Fired.Task, Task.Delay(10000)));
            Assert.Equal(errorLogged.Task, await Task.WhenAny(errorLogged.Task, Task.Delay(10000)));
            Assert.Contains("TickProbe", (await errorLogged.Task).Message);
        }

        [Fact]
        public void MetricsCollector_SnapshotsSocketFiguresNeverNull()
        {
            var (audio, audioFake) = FakeSocket.Create<IAudioSocket>();
            var (video, videoFake) = FakeSocket.Create<IVideoSocket>();
            audioFake.Answer = (name, args) => new AudioQualityOfExperienceData
            {
                NetworkMetrics = new NetworkMetrics { TotalInboundPackets = 120, TotalOutboundPackets = 80 },
                AudioMetrics = new AudioMetrics { AverageInboundNetworkJitter = TimeSpan.FromMilliseconds(12) }
            };
            videoFake.Answer = (name, args) => new VideoQualityOfExperienceData
            {
                NetworkMetrics = new NetworkMetrics { TotalInboundPackets = 900, TotalOutboundPackets = 700 },
                VideoMetrics = new VideoMetrics { AverageInboundBitRatePerSecond = 1500000, AverageOutboundFrameRatePerSecond = 25 }
            };
            using var collector = new MetricsCollector(audio, video);

            // 007 reads NetworkMetrics and the media metrics without null checks.
            Assert.Equal(0u, collector.AudioQoE.NetworkMetrics.TotalInboundPackets);
            Assert.Equal(0u, collector.VideoQoE.VideoMetrics.AverageInboundBitRatePerSecond);

            // Tick calls the timer callback directly, so the test does not wait for the real
            // interval; each fake answers every call with its QoE data.
            Tick(collector);
            Assert.Equal(120u, collector.AudioQoE.NetworkMetrics.TotalInboundPackets);
            Assert.Equal(80u, collector.AudioQoE.NetworkMetrics.TotalOutboundPackets);
            Assert.Equal(TimeSpan.FromMilliseconds(12), collector.AudioQoE.AudioMetrics.AverageInboundNetworkJitter);
            Assert.Equal(700u, collector.VideoQoE.NetworkMetrics.TotalOutboundPackets);
            Assert.Equal(1500000u, collector.VideoQoE.VideoMetrics.AverageInboundBitRatePerSecond);
            Assert.Equal(25, collector.VideoQoE.VideoMetrics.AverageOutboundFrameRatePerSecond);

            // From here audio answers null. A collector without an audio socket must tick without
            // throwing, and the null answer must reset the audio snapshot to zeros instead of
            // keeping the earlier 120.
            audioFake.Answer = (name, args) => null;
            Tick(new MetricsCollector(null, video));
            Tick(collector);
            Assert.Equal(0u, collector.AudioQoE.NetworkMetrics.TotalInboundPackets);
        }

        [Fact]
        public void MediaStream_PassesPcm16kBothWays()
        {
            var (session, audioFake, _) = CreateSession();
            using var stream = new TeamsBotMediaStream(session, Serilog.Core.Logger.None);
            short[] received = null;
            long receivedTimeStamp = 0;
            stream.AudioReceived += (pcm, timeStamp) => { received = pcm; receivedTimeStamp = timeStamp; };
            // Both short extremes are included, so a wrong sign or byte order in the copy would
            // change them.
            var samples = new short[] { 1, -2, 300, short.MinValue, short.MaxValue };

            var inBuffer = new TestAudioBuffer(samples, 4711);
            // The timestamp 4711 has to reach the handler unchanged, and the stream disposes the
            // buffer after handing its samples on.
            audioFake.Raise("AudioMediaReceived", new AudioMediaReceivedEventArgs { Buffer = inBuffer });
            Assert.Equal(samples, received);
            Assert.Equal(4711, receivedTimeStamp);
            Assert.True(inBuffer.Disposed);

            // The platform takes audio only once it reports the send status active.
            stream.SendAudio(samples);
            // Before the platform reports Active, SendAudio must not reach the socket at all.
            Assert.DoesNotContain(audioFake.Calls, c => c.Name == "Send");
            audioFake.Raise("AudioSendStatusChanged", new AudioSendStatusChangedEventArgs { MediaSendStatus = MediaSendStatus.Active });
            stream.SendAudio(samples);

            // The stream builds its own buffer for the platform; using disposes it after the
            // checks.
            using var sent = (AudioMediaBuffer)Assert.Single(audioFake.Calls, c => c.Name == "Send").Args[0];
            Assert.Equal(AudioFormat.Pcm16K, sent.AudioFormat);
            // Length is in bytes: five 16-bit samples make 10 bytes, read back as 5 shorts.
            var sentSamples = new short[sent.Length / 2];
            Marshal.Copy(sent.Data, sentSamples, 0, sentSamples.Length);
            Assert.Equal(samples, sentSamples);

            // Disposing has to unsubscribe the stream from the audio socket, which the fake sees
            // as a remove_ call.
            stream.Dispose();
            Assert.False(audioFake.HasHandler("AudioMediaReceived"));
        }

        [Fact]
        public void MediaStream_ReceivesSubscribedVideoAndAsksForKeyFrames()
        {
            var (session, _, videoFake) = CreateSession();
            using var stream = new TeamsBotMediaStream(session, Serilog.Core.Logger.None);
            VideoReceivedEventArgs received = null;
            var keyFrameSocket = -1;
            stream.VideoReceived += e => received = e;
            stream.VideoKeyFrameNeeded += socketId => keyFrameSocket = socketId;

            // Subscribing media source 42 at 1080p on socket 0 must call the socket's Subscribe
            // with the resolution first and the source id as uint.
            stream.SubscribeToVideo(Microsoft.Skype.Bots.Media.MediaType.Video, 42, VideoResolution.HD1080p, 0);
            var subscribe = Assert.Single(videoFake.Calls, c => c.Name == "Subscribe");
            Assert.Equal(new object[] { VideoResolution.HD1080p, 42u }, subscribe.Args);

            // NV12 at 640x360 is a full Y plane plus a half-size chroma plane: 230400 + 115200 =
            // 345600 bytes, which DataLength must report.
            var frame = new TestVideoBuffer(VideoFormat.NV12_640x360_30Fps, 42, 99);
            videoFake.Raise("VideoMediaReceived", new VideoMediaReceivedEventArgs { Buffer = frame, SocketId = 0 });
            Assert.Equal(42u, received.MediaSourceId);
            Assert.Equal(640, received.Width);
            Assert.Equal(360, received.Height);
            Assert.Equal(640 * 360 * 3 / 2, received.DataLength);
            Assert.Equal(99, received.TimeStamp);
            Assert.True(frame.Disposed);

            // A key-frame request from the platform is forwarded with its socket id;
            // RequestKeyFrame and UnsubscribeFromVideo then go back to the video socket.
            videoFake.Raise("VideoKeyFrameNeeded", new VideoKeyFrameNeededEventArgs { SocketId = 0 });
            Assert.Equal(0, keyFrameSocket);
            stream.RequestKeyFrame(0);
            stream.UnsubscribeFromVideo(Microsoft.Skype.Bots.Media.MediaType.Video, 0);
            Assert.Contains(videoFake.Calls, c => c.Name == "RequestKeyFrame");
            Assert.Contains(videoFake.Calls, c => c.Name == "Unsubscribe");
        }

        [Fact]
        public async Task Initialize_WithoutMediaPlatform_ThrowsAndLeavesBotUninitialized()
        {
            var options = new TeamsBotOptions
            {
                TenantId = TenantId,
                AppId = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee",
                AppSecret = "secret",
                BotBaseUrl = new Uri("https://127.0.0.1:9441/bot/"),
                MediaInstanceInternalPort = 8445,
                MediaInstancePublicPort = 8445,
                MediaServiceFqdn = "localhost",
                Certificate = "0000000000000000000000000000000000000000"
            };
            var sink = new LogSink();
            var logger = new Serilog.LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
            using var bot = new Module.MicrosoftTeamsBot.Bot.TeamsBot("test", options, "api/calls", logger);

            // The Teams media platform runs on Windows only.
            var e = await Assert.ThrowsAsync<ServiceException>(() => bot.Initialize());

            // Exactly one warning is logged, and it carries the same exception that Initialize
            // threw.
            var warning = Assert.Single(sink.Events, l => l.Level == Serilog.Events.LogEventLevel.Warning);
            Assert.Equal("Something went wrong while creating the Teams bot.", warning.MessageTemplate.Text);
            Assert.Same(e, warning.Exception);
            Assert.False(bot.IsInitialized());
            // An uninitialized bot answers an incoming call notification with 404 Not Found.
            var response = await bot.ProcessIncomingRequestAsync(new HttpRequestMessage(HttpMethod.Post, "https://127.0.0.1:9441/bot/api/calls"));
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        /// <summary>
        /// Invokes the private OnTimerElapsed by reflection with a null sender and null args;
        /// renaming that method breaks this helper.
        /// </summary>
        private static void Tick(MetricsCollector collector)
        {
            typeof(MetricsCollector).GetMethod("OnTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(collector, new object[] { null, null });
        }

        /// <summary>
        /// The session proxy answers its AudioSocket, VideoSocket and VideoSockets getters with the
        /// socket proxies; any other member gets null or a default.
        /// </summary>
        private static (ILocalMediaSession, FakeSocket, FakeSocket) CreateSession()
        {
            var (audio, audioFake) = FakeSocket.Create<IAudioSocket>();
            var (video, videoFake) = FakeSocket.Create<IVideoSocket>();
            var (session, sessionFake) = FakeSocket.Create<ILocalMediaSession>();
            sessionFake.Answer = (name, args) => name switch
            {
                "get_AudioSocket" => audio,
                "get_VideoSocket" => video,
                "get_VideoSockets" => new List<IVideoSocket> { video },
                _ => null
            };
            return (session, audioFake, videoFake);
        }

        /// <summary>
        /// Ticks every 20 ms. The first tick returns a faulted task and the second completes Fired,
        /// so Fired resolves only if the base class keeps the timer running after a failure.
        /// </summary>
        private class TickProbe : TimingEventHandler
        {
            private int _ticks;
            public readonly TaskCompletionSource<bool> Fired = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public TickProbe(IGraphLogger logger) : base(TimeSpan.FromMilliseconds(20), logger)
            {
            }

            protected override Task TimeElapsedAsync(ElapsedEventArgs args)
            {
                // Interlocked, since timer ticks can run concurrently on the thread pool.
                if (Interlocked.Increment(ref _ticks) == 1)
                    return Task.FromException(new InvalidOperationException("first tick fails"));
                Fired.TrySetResult(true);
                return Task.CompletedTask;
            }
        }

        private class LogSink : Serilog.Core.ILogEventSink
        {
            public readonly List<Serilog.Events.LogEvent> Events = new List<Serilog.Events.LogEvent>();
            public void Emit(Serilog.Events.LogEvent logEvent) => Events.Add(logEvent);
        }

        /// <summary>
        /// Adapts a lambda to the IObserver that GraphLogger.Subscribe expects.
        /// </summary>
        private class LogObserver : IObserver<LogEvent>
        {
            private readonly Action<LogEvent> _onNext;
            public LogObserver(Action<LogEvent> onNext) => _onNext = onNext;
            public void OnNext(LogEvent value) => _onNext(value);
            public void OnCompleted() { }
            public void OnError(Exception error) { }
        }

        /// <summary>
        /// Audio buffer that holds the samples in unmanaged memory; Length is in bytes, two per
        /// sample.
        /// </summary>
        private class TestAudioBuffer : AudioMediaBuffer
        {
            public bool Disposed;

            public TestAudioBuffer(short[] samples, long timeStamp)
            {
                Length = samples.Length * 2;
                Data = Marshal.AllocHGlobal((int)Length);
                Marshal.Copy(samples, 0, Data, samples.Length);
                AudioFormat = AudioFormat.Pcm16K;
                Timestamp = timeStamp;
            }

            /// <summary>
            /// Frees the memory and records disposal, so tests can check that the stream released
            /// the buffer.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                Marshal.FreeHGlobal(Data);
                Disposed = true;
            }
        }

        /// <summary>
        /// Video buffer sized for NV12 at 1.5 bytes per pixel, with stride equal to width; the
        /// pixel contents are left as allocated.
        /// </summary>
        private class TestVideoBuffer : VideoMediaBuffer
        {
            public bool Disposed;

            public TestVideoBuffer(VideoFormat format, uint msi, long timeStamp)
            {
                Length = format.Width * format.Height * 3 / 2;
                Data = Marshal.AllocHGlobal((int)Length);
                VideoFormat = format;
                Stride = format.Width;
                MediaSourceId = msi;
                Timestamp = timeStamp;
            }

            protected override void Dispose(bool disposing)
            {
                Marshal.FreeHGlobal(Data);
                Disposed = true;
            }
        }
    }
}
