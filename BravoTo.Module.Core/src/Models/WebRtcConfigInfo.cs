/*
 * Wraps a single WebRTC connection state value.
 */
namespace BravoTo.Module.Core.Models
{
	public class WebRtcConfigInfo
	{
		public WebRtcConnectState ConnectState { get; set; }
	}
}
