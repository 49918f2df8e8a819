/*
 * Exposes read-only version strings for this app and three related components.
 */
using System;

namespace BravoTo.WebHost.Services
{
  public interface IAppVersionService
  {
    string Version { get; }
    string PbxVersion { get; }
    string VideoHubVersion { get; }
    string WebApiVersion { get; }
  }
}
