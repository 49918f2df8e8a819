using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Areas.Identity.Data;
using BravoTo.Module.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using BravoTo.WebHost.Hubs;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Linq.Expressions;

namespace BravoTo.WebHost.Pages.LoginManagement
{
  /// <summary>
  /// Custom claim keys that carry the WebRTC visibility and the optional
  /// zone/studio/device restrictions into the user JWTs.
  /// </summary>
  public static class WebRtcAccessClaims
  {
    /// <summary>
    /// Claim type names are matched as exact strings in issued tokens. Renaming one makes tokens
    /// that are already issued lose that restriction.
    /// </summary>
    public const string DeviceId = "WebRtcDeviceId";
    /// <summary>
    /// The zone, studio and device claims are optional. An absent claim means no restriction of
    /// that kind.
    /// </summary>
    public const string Visibility = "WebRtcVisibility";
    public const string ZoneId = "WebRtcZoneId";
    public const string StudioId = "WebRtcStudioId";
  }
}
