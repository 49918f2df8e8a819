/*
 * Declares the P/Invoke boundary to the native WebRTC library. NativeMethods holds the DllImport
 * entry points, and WebRtcLib's static methods forward to them one-to-one, so PeerConnection never
 * calls extern functions directly. Every per-connection function takes the string id that selects
 * the native connection, while Initialize and Terminate take none. The five delegate types define
 * the callback signatures that native code invokes with the stdcall convention. The Models structs
 * passed by ref cross the boundary with their declared field layout.
 */
using System;
using System.Runtime.InteropServices;
using WebRtcNativeSharp.Models;

namespace WebRtcNativeSharp.Pinvoke
{
    internal static class WebRtcLib
    {
        public static void Initialize() => NativeMethods.Initialize();

        /// <summary>
        /// Terminate maps to the native export named Dispose, not to any managed Dispose method.
        /// </summary>
        public static void Terminate() => NativeMethods.Dispose();

        /// <summary>
        /// The marshaller keeps the delegates alive only for the duration of this call, so the
        /// caller must keep them reachable for as long as native code may invoke them;
        /// PeerConnection does this with GCHandles.
        /// </summary>
        public static void CreateConnection(string connectionId,
            ConnectionStateCallback connectionStateCallback,
            DescriptionCallback descriptionCallback,
            IceCandidateCallback candidateCallback,
            AudioCallback audioCallback,
            VideoCallback videoCallback)
        {
            NativeMethods.CreateConnection(connectionId, connectionStateCallback, descriptionCallback,
                candidateCallback, audioCallback, videoCallback);
        }

        public static void DisposeConnection(string connectionId) => NativeMethods.DisposeConnection(connectionId);

        /// <summary>
        /// Passed by ref, so native code gets a pointer; because the struct holds strings, the
        /// marshaller builds a native copy for the call, with those strings converted.
        /// </summary>
        public static void SetConfiguration(string connectionId, ref PeerConnectionConfig config)
        {
            NativeMethods.SetConfiguration(connectionId, ref config);
        }

        public static void CreateOffer(string connectionId, bool addAudio, bool addVideo)
        {
            NativeMethods.CreateOffer(connectionId, addAudio, addVideo);
        }

        public static void SetDescription(string connectionId, string type, string sdp)
        {
            NativeMethods.SetDescription(connectionId, type, sdp);
        }

        public static void SetIceCandidate(string connectionId, string sdpMid, int sdpMLineIndex, string candidate)
        {
            NativeMethods.SetIceCandidate(connectionId, sdpMid, sdpMLineIndex, candidate);
        }

        /// <summary>
        /// These parameters describe the buffer at audioData; both PeerConnection.SendAudio
        /// overloads pass 16, 48000, 1, 480.
        /// </summary>
        public static void SendAudio(string id, IntPtr audioData, int bitsPerSample, int sampleRate,
            int numberOfChannels, int numberOfFrames)
        {
            NativeMethods.SendAudio(id, audioData, bitsPerSample, sampleRate, numberOfChannels, numberOfFrames);
        }

        public static void SendVideo(string id, IntPtr data, int dataSize, int width, int height, int stride,
            VideoFormatType format, long timestampUs)
        {
            NativeMethods.SendVideo(id, data, dataSize, width, height, stride, format, timestampUs);
        }

        /// <summary>
        /// Each struct goes by ref so native code can write its counters straight into the caller's
        /// variables.
        /// </summary>
        public static void GetStats(string id,
            ref InboundAudioStats inboundAudio,
            ref InboundVideoStats inboundVideo,
            ref OutboundAudioStats outboundAudio,
            ref OutboundVideoStats outboundVideo)
        {
            NativeMethods.GetStats(id, ref inboundAudio, ref inboundVideo, ref outboundAudio, ref outboundVideo);
        }

        public static void ScaleDownSendVideo(string id, bool set) => NativeMethods.ScaleDownSendVideo(id, set);

        public static void ScaleDownReceivedVideo(string id, bool set) => NativeMethods.ScaleDownReceivedVideo(id, set);

        public static void SetVideoReceiveFormat(string id, VideoFormatType format) => NativeMethods.SetVideoReceiveFormat(id, format);

        public static void RequestRefreshFrame(string connectionId) => NativeMethods.RequestRefreshFrame(connectionId);

        public static void CloseConnection(string connectionId) => NativeMethods.CloseConnection(connectionId);

        /// <summary>
        /// StdCall must match the convention native code uses when invoking the callbacks; on
        /// 64-bit Windows there is a single convention and this setting has no effect.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ConnectionStateCallback(int connectionState);

        /// <summary>
        /// String parameters arrive as native char pointers and are converted with the default ANSI
        /// marshalling into new managed strings.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DescriptionCallback(string type, string sdp);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void IceCandidateCallback(string sdpMid, int sdpMLineIndex, string sdp);

        /// <summary>
        /// length reaches OnAudio as a byte count, which it halves to get the number of 16-bit
        /// samples.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void AudioCallback(IntPtr dataPtr, int length);

        /// <summary>
        /// Native code passes a pointer to a struct that must be laid out like VideoFrame's fields,
        /// in order.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void VideoCallback(ref VideoFrame videoFrame);

        internal static class NativeMethods
        {
            /// <summary>
            /// Relative path; the DLL is loaded when an import is first called, and a missing file
            /// surfaces at that point as DllNotFoundException.
            /// </summary>
            internal const string DLLPath = @"WebRtcNativeLib\WebRtcNativeLib.dll";

            /// <summary>
            /// No CharSet, CallingConvention or MarshalAs is set on these imports, so strings
            /// marshal as ANSI and bool as a 4-byte Win32 BOOL.
            /// </summary>
            [DllImport(DLLPath)]
            internal static extern void Initialize();

            [DllImport(DLLPath)]
            internal static extern void Dispose();

            [DllImport(DLLPath)]
            internal static extern void CreateConnection(
                string id,
                ConnectionStateCallback connectionStateCallback,
                DescriptionCallback descriptionCallback,
                IceCandidateCallback iceCandidateCallback,
                AudioCallback audioCallback,
                VideoCallback videoCallback
                );

            [DllImport(DLLPath)]
            internal static extern void DisposeConnection(string id);

            [DllImport(DLLPath)]
            internal static extern void SetConfiguration(string id, ref PeerConnectionConfig config);

            [DllImport(DLLPath)]
            internal static extern void CreateOffer(string id, bool addAudio, bool addVideo);

            [DllImport(DLLPath)]
            internal static extern void SetDescription(string id, string type, string sdp);

            [DllImport(DLLPath)]
            internal static extern void SetIceCandidate(string id, string sdpMid, int sdpMLineIndex, string candidate);

            [DllImport(DLLPath)]
            internal static extern void SendAudio(string id, IntPtr audioData, int bitsPerSample, int sampleRate,
                                                    int numberOfChannels, int numberOfFrames);

            /// <summary>
            /// format marshals as its underlying int: NV12 0, I420 1, I422 2, UYVY 3.
            /// </summary>
            [DllImport(DLLPath)]
            internal static extern void SendVideo(string id, IntPtr data, int dataSize, int width, int height,
                                                    int stride, VideoFormatType format, long timestampUs);

            [DllImport(DLLPath)]
            internal static extern void GetStats(string id,
                                                    ref InboundAudioStats inboundAudio,
                                                    ref InboundVideoStats inboundVideo,
                                                    ref OutboundAudioStats outboundAudio,
                                                    ref OutboundVideoStats outboundVideo);

            [DllImport(DLLPath)]
            internal static extern void RequestRefreshFrame(string id);

            [DllImport(DLLPath)]
            internal static extern void ScaleDownSendVideo(string id, bool set);

            [DllImport(DLLPath)]
            internal static extern void ScaleDownReceivedVideo(string id, bool set);

            [DllImport(DLLPath)]
            internal static extern void SetVideoReceiveFormat(string id, VideoFormatType format);

            [DllImport(DLLPath)]
            internal static extern void CloseConnection(string id);
        }
    }
}
