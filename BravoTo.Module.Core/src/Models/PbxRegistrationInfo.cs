/*
 * Registration record keyed by a Guid, with device, account index and a nullable endpoint. Its two
 * studio lists default to empty sequences, not null.
 */
using System.Net;

namespace BravoTo.Module.Core.Models
{
	public class PbxRegistrationInfo
	{
		public Guid Id { get; set; }
		public string? DeviceName { get; set; }
		public int AccountIndex { get; set; }
		public IPEndPoint? EndPoint { get; set; }
		public IEnumerable<int> Studios { get; set; } = Enumerable.Empty<int>();
		public IEnumerable<int> NdiExtensionStudios { get; set; } = Enumerable.Empty<int>();
	}
}
