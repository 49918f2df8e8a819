/*
 * Internal pair of an account index array and a multiple-connections flag.
 */
namespace BravoTo.Module.Core.Models
{
	internal class WebRtcAdditionalParameters
	{
		public int[] Accounts { get; set; }
		public bool MultipleConnections { get; set; }
	}
}
