/*
 * Two boolean validity checks plus a CertificateInfo result.
 */
using BravoTo.Module.Common.Models;

namespace BravoTo.Module.Core.Models
{
	public class TeamsConnectionSettingsValidationResult
	{
		public bool ServerUrlValid { get; set; }
		public CertificateInfo CertValidationResult { get; set; }
		public bool MediaAddressValid { get; set; }
	}
}
