/*
 * Runs NDI senders and receivers inside one process to check the sender wrapper. The cases cover
 * source discovery, how I420 and NV12 frames look to a receiver, the 480-sample audio limit,
 * key-frame requests for H.264, and the wallpaper sender with a file or a default image. Receive
 * builds a receiver whose handler copies each video frame into a managed Frame and completes a
 * task once the wanted count has arrived. Tests await that task with the ten-second Timeout and
 * then dispose the receiver. Sources are named as NDI lists them: the upper-case machine name
 * followed by the source name in parentheses.
 */
using BravoTo.Module.Ndi;
using BravoTo.Module.Ndi.Models;
using BravoTo.Module.NDI;
using NewTek;
using Serilog;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace BravoTo.Media.Tests
{
    public class NdiTests
    {
        /// <summary>
        /// The upper bound for each awaited frame task; WaitAsync throws TimeoutException once it
        /// passes.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// A logger with no sinks, so the senders' log output goes nowhere.
        /// </summary>
        private static readonly ILogger Logger = new LoggerConfiguration().CreateLogger();

        private record Frame(NDIlib.FourCC_type_e Format, int Width, int Height, int Stride, byte[] Data);

        /// <summary>
        /// Example: machine "studio1" and source "Audio Test" give "STUDIO1 (Audio Test)".
        /// </summary>
        private static string FullName(string sourceName) => $"{Environment.MachineName.ToUpperInvariant()} ({sourceName})";

        /// <summary>
        /// A receiver on the source and a task that ends with the first <paramref name="count"/> frames it gets.
        /// </summary>
        private static (NDIReceiver Receiver, Task<List<Frame>> Frames) Receive(string sourceName, int count)
        {
            var receiver = new NDIReceiver("Test", FullName(sourceName), null, true);
            var frames = new List<Frame>();
            var done = new TaskCompletionSource<List<Frame>>(TaskCreationOptions.RunContinuationsAsynchronously);
            receiver.VideoReceivedFromNdiReceiver += (_, buffer) =>
            {
                var data = new byte[buffer.DataSize];
                // The bytes are copied out of the native buffer, so the assertions can read them
                // after the handler returns.
                Marshal.Copy(buffer.Data, data, 0, data.Length);
                frames.Add(new Frame(buffer.Format, buffer.Width, buffer.Height, buffer.Stride, data));
                // The task completes at exactly the count-th frame. Later frames are still added
                // to the list, but the equality is not met again.
                if (frames.Count == count)
                {
                    done.TrySetResult(frames);
                }
            };
            return (receiver, done.Task);
        }

        [Fact]
        public void FinderListsSourceOfSenderInThisProcessAndReceiverNeedsAKnownSource()
        {
            using var sender = new NDIAdvancedSender("Finder-Test 1", Logger);
            using var finder = new NDIFinder(true);

            var sources = finder.FindSources();

            Assert.Contains(sources, s => s.Name == FullName("FinderTest 1") && !string.IsNullOrEmpty(s.Url));
            // A receiver on a name that no sender announced throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new NDIReceiver("Test", FullName("No Such Source"), "none", true));
        }

        [Fact]
        public async Task ReceiverGetsI420AndNv12FramesSentBetweenAudio()
        {
            using var sender = new NDIAdvancedSender("Receiver Test", Logger);
            var (receiver, frames) = Receive("Receiver Test", 3);
            // Twelve bytes form a 4×2 I420 frame: Y 1 to 8 in two rows of four, then U 9,10 and V
            // 11,12. Read as NV12, the same bytes are Y 1 to 8 followed by the interleaved pairs
            // 9,10 and 11,12.
            var pixels = Marshal.AllocHGlobal(12);
            try
            {
                // The receiver made by Receive must already count as a connection before the first
                // frame is sent.
                Assert.Equal(1, sender.GetConnectionsCount());
                Marshal.Copy(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, 0, pixels, 12);
                var video = new NdiRawVideoBuffer { Width = 4, Height = 2, Stride = 4, Data = pixels };

                // The audio packets between the frames reach no video handler, so the task still
                // ends after exactly the three video frames.
                sender.SendAudio16BitPCM(1, 48000, new short[480], 0);
                sender.SendI420Frame(video);
                sender.SendAudio16BitPCM(1, 48000, new short[480], 0);
                sender.SendNV12Frame(video);
                // Rows padded to the stride: Y 1,2 | 5,6, then U 9 and V 11.
                sender.SendI420Frame(new NdiRawVideoBuffer { Width = 2, Height = 2, Stride = 4, Data = pixels });

                var received = await frames.WaitAsync(Timeout);
                // The receiver asks for the fastest colour format, so all arrive as UYVY (U Y0 V Y1).
                Assert.All(received.Take(2), f => Assert.Equal((NDIlib.FourCC_type_e.FourCC_type_UYVY, 4, 2, 8), (f.Format, f.Width, f.Height, f.Stride)));
                // I420 trace: the first pixel pair gets U 9 and V 11, the second U 10 and V 12,
                // and row two reuses them because each chroma value covers two rows.
                Assert.Equal("9,1,11,2,10,3,12,4,9,5,11,6,10,7,12,8", string.Join(",", received[0].Data));
                // NV12 trace: the chroma is read as the pairs U 9, V 10 and U 11, V 12, so the
                // order of values differs from the I420 frame.
                Assert.Equal("9,1,10,2,11,3,12,4,9,5,10,6,11,7,12,8", string.Join(",", received[1].Data));
                // The 2×2 frame gives one UYVY pair per row, four bytes each.
                Assert.Equal("9,1,11,2,9,5,11,6", string.Join(",", received[2].Data));
            }
            finally
            {
                receiver.Dispose();
                Marshal.FreeHGlobal(pixels);
            }
        }

        [Fact]
        public void SenderSendsAudioPacketsOfUpTo480SamplesOnly()
        {
            using var sender = new NDIAdvancedSender("Audio Test", Logger);
            // The source name is marshalled as UTF-8 into native memory that must outlive the
            // receiver, so it is freed only after recv_destroy.
            var name = Marshal.StringToCoTaskMemUTF8(FullName("Audio Test"));
            var settings = new NDIlib.recv_create_v3_t { source_to_connect_to = new NDIlib.source_t { p_ndi_name = name } };
            var receiver = NDIlib.recv_create_v3(ref settings);
            try
            {
                NDIlib.video_frame_v2_t video = default;
                NDIlib.audio_frame_v3_t audio = default;
                NDIlib.metadata_frame_t metadata = default;

                sender.SendAudio16BitPCM(1, 48000, new short[481], 0);
                sender.SendAudio16BitPCM(1, 48000, Enumerable.Repeat((short)1000, 480).ToArray(), 0);

                Assert.Equal(NDIlib.frame_type_e.frame_type_audio, NDIlib.recv_capture_v3(receiver, ref video, ref audio, ref metadata, 5000));
                // Offset 479 × 2 bytes reads the last 16-bit sample; the value 1000 proves this
                // frame is the second send and not the 481-sample one.
                Assert.Equal((480, 1, 48000, (short)1000), (audio.no_samples, audio.no_channels, audio.sample_rate, Marshal.ReadInt16(audio.p_data, 479 * 2)));
                // Each captured frame is freed before the next capture.
                NDIlib.recv_free_audio_v3(receiver, ref audio);
                // A 100 ms capture returning nothing shows that the 481-sample send produced no
                // frame at all.
                Assert.Equal(NDIlib.frame_type_e.frame_type_none, NDIlib.recv_capture_v3(receiver, ref video, ref audio, ref metadata, 100));
            }
            finally
            {
                NDIlib.recv_destroy(receiver);
                Marshal.FreeCoTaskMem(name);
            }
        }

        [Fact]
        public void KeyFrameIsRequiredOfH264SenderUntilItSendsOne()
        {
            var sei = new byte[] { 0, 0, 0, 1, 6, 5, 1, 0, 0, 0, 1, 6, 5, 1 };
            var slice = new byte[] { 0, 0, 0, 1, 0x65, 0x88, 0x80, 0, 0, 0, 1, 6, 5, 1 };
            using var sender = new NDIAdvancedSender("H264 Test", Logger);
            var requests = 0;
            // The counter rises each time the sender raises KeyFrameRequired.
            sender.KeyFrameRequired += () => requests++;
            var (receiver, _) = Receive("H264 Test", 1);
            // The three sends happen while a receiver is connected; the assertion after the block
            // expects exactly one key-frame request across them.
            using (receiver)
            {
                sender.SendH264Frame(sei, 640, 360, 0);
                sender.SendH264Frame(slice, 640, 360, 1);
                sender.SendH264Frame(sei, 640, 360, 2);
            }

            Assert.Equal(1, requests);
        }

        [Fact]
        public async Task WallPaperSenderSendsImageFileOrDefaultImage()
        {
            // A unique temp name keeps runs apart, and the finally deletes the file.
            var path = Path.Combine(Path.GetTempPath(), $"wallpaper-{Guid.NewGuid():N}.png");
            using (var bitmap = new Bitmap(8, 4))
            {
                // Only the first pixel is set; the rest stay as the new Bitmap left them.
                bitmap.SetPixel(0, 0, Color.FromArgb(255, 200, 100, 50));
                bitmap.Save(path);
            }
            using var fileSender = new NDIAdvancedSender("Wallpaper File", Logger);
            using var defaultSender = new NDIAdvancedSender("Wallpaper Default", Logger);
            var (fileReceiver, fileFrames) = Receive("Wallpaper File", 1);
            var (defaultReceiver, defaultFrames) = Receive("Wallpaper Default", 1);
            // Each wallpaper sender sends through the native instance of one of the two senders,
            // whose names the receivers look up.
            using var fileWallPaper = new NDIWallPaperSender(fileSender.SendInstancePtr, path, Logger);
            // The ".missing" path has no file, so this sender falls back to its default image.
            using var defaultWallPaper = new NDIWallPaperSender(defaultSender.SendInstancePtr, path + ".missing", Logger);
            try
            {
                fileWallPaper.Start();
                defaultWallPaper.Start();

                var file = (await fileFrames.WaitAsync(Timeout))[0];
                var fallback = (await defaultFrames.WaitAsync(Timeout))[0];
                // BGRA arrives as UYVA: the first pixel (B 50, G 100, R 200) as U 91 and Y 123 (BT.601).
                Assert.Equal((NDIlib.FourCC_type_e.FourCC_type_UYVA, 8, 4, 16), (file.Format, file.Width, file.Height, file.Stride));
                // Trace with integer BT.601: Y = 16 + (66·200 + 129·100 + 25·50 + 128) / 256 = 16
                // + 107 = 123, and U = 128 + (−38·200 − 74·100 + 112·50 + 128) / 256, rounded
                // down, = 128 − 37 = 91.
                Assert.Equal(new byte[] { 91, 123 }, file.Data.Take(2));
                // The default image is 1920×1080; its stride is not checked.
                Assert.Equal((NDIlib.FourCC_type_e.FourCC_type_UYVA, 1920, 1080), (fallback.Format, fallback.Width, fallback.Height));
            }
            finally
            {
                fileReceiver.Dispose();
                defaultReceiver.Dispose();
                File.Delete(path);
            }
        }
    }
}
