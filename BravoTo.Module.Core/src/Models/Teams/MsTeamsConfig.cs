/*
 * Holds the Teams server connection settings: server URL, media FQDN, certificate thumbprint,
 * internal and public media ports, and a flag to skip the reachability test.
 */
using System;

namespace BravoTo.Module.Core.Models.Teams;

public class MsTeamsConfig
{
	public Uri ServerUrl { get; set; }
	public string MediaFqdn { get; set; }
	public string CertificateThumbprint { get; set; }
	public int InternalMediaPort { get; set; }
	public int PublicMediaPort { get; set; }
	public bool SkipLocalServerUrlReachableTest { get; set; }
}
