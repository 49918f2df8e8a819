/*
 * Success flag and optional error message for one send attempt.
 */
namespace BravoTo.Module.Core.Models
{
	public class SendEmailResult
	{
		public bool Success { get; set; }
		public string? ErrorMessage { get; set; }
	}
}
