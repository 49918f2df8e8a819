using Microsoft.AspNetCore.SignalR;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Models;
using BravoTo.Module.Core.Models.Teams;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Hubs
{
  /// <summary>
  /// The strongly typed SignalR client contract. The hub calls these methods on connected clients,
  /// and each method name is the name the client listens for. Renaming a method or changing its
  /// parameter order breaks existing clients without a compile error, because the client subscribes
  /// by name. Each call only sends a message; the returned task completes when the message is sent,
  /// not when the client has handled it. Parameters are serialized, so a new field reaches a client
  /// only if that client reads it. Callers choose the recipients; this interface does not restrict
  /// them. PbxSettingsUpdated still passes ip and port positionally when the connection is down, so
  /// clients must check isConnected before using them. TeamsBotRegistrationRemoved sends only the
  /// id, so clients must remove their cached entry by that id.
  /// </summary>
  public interface INotificationHub
  {
    //------------------------------------------------------------------------
    /// <summary>
    /// Called to indicate information about visible hybrid devices for this user
    /// </summary>
    /// <param name="deviceInfos">Collection of device descriptions</param>
    Task SetHybridDevices(IEnumerable<HybridDeviceInfo> deviceInfos);

    //------------------------------------------------------------------------
    /// <summary>
    /// Called to indicate that the pbx settings have been updated
    /// </summary>
    /// <param name="isConnected">Value to indicate whether the current pbx server connection is connected</param>
    /// <param name="ip">The IP of the newly connected pbx server (not returned if pbx server connection is not connected)</param>
    /// <param name="port">The port of the newly connected pbx server (not returned if pbx server connection is not connected)</param>
    Task PbxSettingsUpdated(bool isConnected, string ip, int port);

    //------------------------------------------------------------------------
    /// <summary>
    /// Called to indicate that connectivity to the MS Graph API has been changed
    /// </summary>
    /// <param name="configInfo">Hybrid device configuration information that contains the MS Teams connect status</param>
    Task MsTeamsConnectStateUpdated(MsTeamsConfigInfo configInfo);

    //------------------------------------------------------------------------
    /// <summary>
    /// Called to push a teams bot instance update (registration or status change) to subscribed clients of the instance's web host
    /// </summary>
    /// <param name="botRegistration">Teams bot registration information</param>
    Task TeamsBotRegistrationUpdated(TeamsBotRegistrationInfo botRegistration);

    //------------------------------------------------------------------------
    /// <summary>
    /// Called to push the removal of a teams bot instance (deregistration) to subscribed clients of the instance's web host
    /// </summary>
    /// <param name="botRegistrationId">The id of the removed teams bot instance</param>
    Task TeamsBotRegistrationRemoved(Guid botRegistrationId);

    //------------------------------------------------------------------------
    /// <summary>
    /// Called to indicate that the WebRTC connect state has been updated
    /// </summary>
    /// <param name="configInfo">WebRTC configuration information that contains the current connect status</param>
    Task WebRtcConnectStateUpdated(WebRtcConfigInfo configInfo);

    //------------------------------------------------------------------------
    /// <summary>
    /// Called to indicate that new Hybrid Client has connected to the WebAPI server and has been successfully verified
    /// </summary>
    /// <param name="clientInfo">Hybrid Client information</param>
    Task HybridClientConnected(HybridClientInfo clientInfo);
  }
}
