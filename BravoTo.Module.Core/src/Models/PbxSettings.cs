/*
 * IP string and port; the port defaults to zero.
 */
namespace BravoTo.Module.Core.Models
{
	public class PbxSettings
	{
		public string Ip { get; set; }
		public int Port { get; set; } = 0;
	}
}
