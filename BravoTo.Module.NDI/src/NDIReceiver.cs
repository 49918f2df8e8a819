/*
 * Connects to one NDI source and passes each received video frame to subscribers from a background
 * task. The constructor finds the source by name or url with a temporary finder, creates the
 * native receiver, drops the finder and starts the capture loop. Dispose clears the loop flag,
 * waits for the task and destroys the receiver. Audio and metadata frames are captured and
 * released without being used.
 */
using BravoTo.Module.Ndi.Models;
using BravoTo.Module.NDI;
using BravoTo.Module.NDI.Helpers;
using NewTek;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BravoTo.Module.Ndi
{
    public class NDIReceiver : IDisposable
    {
        private readonly IntPtr _recvInstancePtr;

        private readonly NdiSource _source;

        private readonly CancellationTokenSource _cts;

        private readonly string _sourceName;

        private readonly Task _receiveTask;

        /// <summary>
        /// Set by GetSource and used only while the constructor runs.
        /// </summary>
        private NDIFinder _finder;

        /// <summary>
        /// Loop flag shared with the capture task: it is set before the task starts and cleared by
        /// Dispose.
        /// </summary>
        private bool _running;

        public event EventHandler<NdiVideoBuffer> VideoReceivedFromNdiReceiver;


        public NDIReceiver(string receiverName, string sourceName, string sourceUrl, bool includeLocalSources = false)
        {

            // Blocks for as long as the finder waits on the source list.
            _source = GetSource(sourceName, sourceUrl, includeLocalSources);

            if (_source == null)
            {
                // The finder is released before throwing, because no receiver will use its source
                // strings.
                _finder.Dispose();
                throw new InvalidOperationException($"Source with name {sourceName} and url {sourceUrl} not found.");
            }

            _cts = new CancellationTokenSource();

            _sourceName = sourceName;

            var source = _source.Source;
            _recvInstancePtr = CreateReceiveInstancePtr(receiverName, source);
            // The source's strings belong to the finder, so it is destroyed only once the receiver exists.
            _finder.Dispose();

            _running = true;

            // The token only stops the task from starting if it is cancelled first; once running,
            // the loop ends on _running alone.
            _receiveTask = Task.Factory.StartNew(Receive, _cts.Token);
        }

        public void Dispose()
        {
            // Clearing the flag ends the capture loop within one 500 ms capture timeout; the wait
            // lets it finish before the native instance is destroyed.
            _running = false;
            try
            {
                // Wait rethrows any exception from Receive inside an AggregateException. It is
                // swallowed so the native receiver is still destroyed.
                _receiveTask.Wait();
            }
            catch (AggregateException)
            {
            }
            _cts.Cancel();
            NDIlib.recv_destroy(_recvInstancePtr);
        }


        private NdiSource GetSource(string name, string url, bool showLocalSources = false)
        {
            _finder = new NDIFinder(showLocalSources);
            return _finder.FindSource(name, url);
        }

        private IntPtr CreateReceiveInstancePtr(string receiverName, NDIlib.source_t source)
        {
            var ptrReceiverName = UTF8Converter.Convert(receiverName);
            // Fastest colour format lets frames arrive in whatever FourCC the library picks, and
            // allowing fields admits interlaced frames, so subscribers read Format rather than
            // assume one layout.
            var createSettings = new NDIlib.recv_create_v3_t
            {
                bandwidth = NDIlib.recv_bandwidth_e.recv_bandwidth_highest,
                color_format = NDIlib.recv_color_format_e.recv_color_format_fastest,
                allow_video_fields = true,
                p_ndi_recv_name = ptrReceiverName,
                source_to_connect_to = source
            };

            return NDIlib.recv_create_v3(ref createSettings);
        }


        private void Receive()
        {

            NDIlib.video_frame_v2_t videoFrame = default;
            NDIlib.audio_frame_v3_t audioFrame = default;
            NDIlib.metadata_frame_t metadataFrame = default;

            while (_running)
            {
                // Waits up to 500 ms for any frame. The returned type says which of the three
                // structs was filled; on a timeout none is, and the loop rechecks _running.
                var frameType = NDIlib.recv_capture_v3(_recvInstancePtr, ref videoFrame, ref audioFrame, ref metadataFrame, 500);

                if (frameType == NDIlib.frame_type_e.frame_type_video)
                {
                    // Checked again so that no event fires once Dispose has begun; the frame is
                    // still freed below.
                    if (_running)
                    {
                        var stride = videoFrame.line_stride_or_data_size_in_bytes;
                        // Size is stride times rows; e.g. a 3840-byte stride with 1080 rows gives
                        // 4,147,200 bytes.
                        var dataSize = stride * videoFrame.yres;

                        // Data points into the native frame, which is freed as soon as the
                        // handlers return, so subscribers must copy what they keep before
                        // returning. Fps of 30000/1001 gives about 29.97.
                        VideoReceivedFromNdiReceiver?.Invoke(this, new NdiVideoBuffer
                        {
                            Width = videoFrame.xres,
                            Height = videoFrame.yres,
                            Data = videoFrame.p_data,
                            DataSize = dataSize,
                            Format = videoFrame.FourCC,
                            Stride = stride,
                            Timestamp = videoFrame.timestamp,
                            Fps = (float)videoFrame.frame_rate_N / videoFrame.frame_rate_D
                        });
                    }
                    // Every captured frame is released, even when no event was raised.
                    NDIlib.recv_free_video_v2(_recvInstancePtr, ref videoFrame);
                }
                else if (frameType == NDIlib.frame_type_e.frame_type_audio)
                {
                    NDIlib.recv_free_audio_v3(_recvInstancePtr, ref audioFrame);
                }
                else if (frameType == NDIlib.frame_type_e.frame_type_metadata)
                {
                    NDIlib.recv_free_metadata(_recvInstancePtr, ref metadataFrame);
                }
            }
        }
    }
}
