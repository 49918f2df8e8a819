/*
 * Defines the contract for running one WebRTC peer connection, along with the delegate types its
 * events use. Signalling goes both ways: the Description and IceCandidate events hand local SDP
 * and candidates out, and SetDescription and SetIceCandidate feed the remote side's in. Media goes
 * out through SendAudio and the Send*Video methods and comes in through the AudioReceived and
 * VideoReceived events, while the bitrate properties and GetStats report traffic.
 */
using System;
using BravoTo.Module.WebRtc.Models;
using WebRtcNativeSharp.Models;

namespace BravoTo.Module.WebRtc {
    /// <summary>
    /// Groups the delegate signatures so the interface and its implementations share one set of
    /// event types.
    /// </summary>
    public static class WebRtcConnectionFunctionDelegates {
        public delegate void WebRtcDescriptionDelegate(string type, string sdp);
        public delegate void WebRtcIceCandidateDelegate(string sdpMid, int sdpMLineIndex, string sdp);
        public delegate void WebRtcConnectionStatusDelegate();
        public delegate void WebRtcAudioReceivedDelegate(short[] data);
        public delegate void WebRtcVideoReceivedDelegate(VideoFrameBuffer frame);
        public delegate void WebRtcConnectionStateChangedDelegate(ConnectionState connectionState);
    }

    /// <summary>
    /// WebRtcNativeClient, the implementation shown, releases its native peer connection and stats
    /// timer in Dispose.
    /// </summary>
    public interface IWebRtcClient : IDisposable {
        long AudioRxInBitsPerSecond { get; }
        long AudioTxInBitsPerSecond { get; }
        long VideoRxInBitsPerSecond { get; }
        long VideoTxInBitsPerSecond { get; }
        event WebRtcConnectionFunctionDelegates.WebRtcDescriptionDelegate Description;
        event WebRtcConnectionFunctionDelegates.WebRtcIceCandidateDelegate IceCandidate;
        event WebRtcConnectionFunctionDelegates.WebRtcConnectionStatusDelegate Connected;
        event WebRtcConnectionFunctionDelegates.WebRtcConnectionStatusDelegate Disconnected;
        event WebRtcConnectionFunctionDelegates.WebRtcAudioReceivedDelegate AudioReceived;
        event WebRtcConnectionFunctionDelegates.WebRtcVideoReceivedDelegate VideoReceived;
        event WebRtcConnectionFunctionDelegates.WebRtcConnectionStateChangedDelegate ConnectionStateChanged;
        DateTime LastVideoTx { get; }

        void Terminate();
        void Close();
        void CreateOffer(bool addAudio, bool addVideo);
        void RequestVideoKeyFrame();
        void SendAudio(byte[] data);
        void SendAudio(short[] data);
        /// <summary>
        /// Each video sender takes a pointer to raw frame memory with its byte size, dimensions and
        /// row stride, and the method that is called fixes the pixel format.
        /// </summary>
        void SendI420Video(IntPtr data, int dataSize, int width, int height, int stride);
        void SendNV12Video(IntPtr data, int dataSize, int width, int height, int stride);
        void SendI422Video(IntPtr data, int dataSize, int width, int height, int stride);
        void SendUYVYVideo(IntPtr data, int dataSize, int width, int height, int stride);
        void SetDescription(string type, string sdp);
        void SetIceCandidate(string sdpMid, int sdpMLineIndex, string sdp);
        int GetMaxVideoBufferSize();
        WebRtcStats GetStats();
        void SetScaleDownSendVideo(bool set);
        void SetScaleDownReceivedVideo(bool set);
        void SetVideoReceiveFormat(VideoFormatType format);
    }
}
