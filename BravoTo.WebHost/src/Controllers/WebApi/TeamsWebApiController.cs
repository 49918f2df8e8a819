/*
 * Serves four HTTP endpoints through which a device can search Teams users, list meetings, fetch
 * one meeting, or have its bot join a meeting. Each action runs the same chain of checks. First it
 * refuses calls that the collaboration server configuration blocks, with 401, and then returns a
 * bare 400 for invalid query parameters. After that it requires a configured Teams tool, a bot
 * registration for the device and studio, and a connected bot. Only then does it call the Teams
 * tool with the bot's registration id and map the results through WebApiResponseHelper in the
 * requested encryption version.
 */
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.CollaborationTools;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.Teams;
using BravoTo.Modules.GraphApiInterface.Models;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Mvc;
using Microsoft.FeatureManagement.Mvc;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;

using BravoTo.WebHost.Extensions;

namespace BravoTo.WebHost.Controllers.WebApi
{
  /// <summary>
  /// Holds only injected services, and Teams availability is looked up again on each request
  /// instead of being kept in a field.
  /// </summary>
  public class TeamsWebApiController : Controller
  {
    /// <summary>
    /// Supplies the Teams collaboration tool, which is queried in every action and again inside
    /// IsTeamsBotConnected.
    /// </summary>
    private readonly CollaborationServer _collaborationServer;
    /// <summary>
    /// Its IsBlockApiCall decides, from the incoming request alone, whether the call must be
    /// refused before anything else runs.
    /// </summary>
    private readonly ICollaborationServerConfiguration _collaborationServerConfig;
    /// <summary>
    /// Base logger, from which each action derives a context logger tagged with device name and
    /// studio.
    /// </summary>
    private readonly ILogger _logger;

    public TeamsWebApiController(CollaborationServer collaborationServer, ICollaborationServerConfiguration collaborationServerConfig, ILogger logger)
    {
      _collaborationServer = collaborationServer;
      _collaborationServerConfig = collaborationServerConfig;
      _logger = logger;
    }

    /// <summary>
    /// maxRecords falls back to 255 when the query omits it. Both encVersion and searchMode must be
    /// values defined in their enums, so an undefined number yields 400 before any Teams lookup.
    /// </summary>
    [HttpGet]
    [Route("/api/teams/usersearch")]
    [Produces("application/json")]
    [FeatureGate(nameof(Constants.FeatureFlags.MicrosoftTeams))]
    public async Task<ActionResult<string>> SearchUser([FromQuery] string deviceName, [FromQuery] int accountIndex, [FromQuery] int studio,
      [FromQuery] int encVersion, [FromQuery] int searchMode, [FromQuery] string searchString, [FromQuery] string externOrg, [FromQuery] int maxRecords = 255)
    {
      var loggerCtx = _logger.ForContext("DeviceName", deviceName)
                             .ForContext("Studio", studio);

      // The block check comes before validation, so a blocked caller gets 401 even when its
      // parameters are also invalid.
      if (_collaborationServerConfig.IsBlockApiCall(Request))
      {
        loggerCtx.Warning("Web API {Route} access from public URL", "/api/teams/usersearch");
        return Unauthorized();
      }

      loggerCtx.Verbose("Web API {Route}: Searchstr={SearchStr}, Searchmode={SearchMode}", "/api/teams/usersearch", searchString, searchMode);

      // These failures return a 400 without a body. A search string of only whitespace is
      // rejected, so a caller wanting every user sends "*" instead.
      if (string.IsNullOrEmpty(deviceName) || studio < 0 || !Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion) || !Enum.IsDefined(typeof(TeamsUserSearchMode), searchMode) ||
          string.IsNullOrWhiteSpace(searchString) || maxRecords <= 0)
      {
        return BadRequest();
      }

      // Any non-empty externOrg is refused with 400 and an INVALID_INPUT_PARAMETER body, whatever
      // the other parameters are.
      if (!string.IsNullOrEmpty(externOrg))
      {
        loggerCtx.Warning("Web API {Route}: Teams user search in extern organizations is not supported.", "/api/teams/usersearch");
        return UserSearchInExternOrgNotSupportedResult(encVersion);
      }

      if (!_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out CollaborationToolMsTeams teams))
      {
        loggerCtx.Warning("Web API {Route}: MS Teams is not configured.", "/api/teams/usersearch");
        return TeamsNotConfiguredResult(encVersion);
      }

      // The registration is keyed by the pair of device name and studio, and null means no bot is
      // registered for that pair.
      TeamsBotRegistrationSettings botSettings = teams.GetBotRegistrationSettings(deviceName, studio);
      if (botSettings == null)
      {
        loggerCtx.Warning("Web API {Route}: Teams bot registration for device not found.", "/api/teams/usersearch");
        return TeamsBotNotFoundResult(encVersion);
      }

      if (!IsTeamsBotConnected(botSettings.RegistrationId))
      {
        loggerCtx.Warning("Web API {Route}: Teams bot with registration-id {RegistrationId} is not connected.", "/api/teams/usersearch", botSettings.RegistrationId);
        return TeamsBotNotConnectedResult(encVersion);
      }

      // "*" passes the whitespace check above and is only now replaced by an empty string, so the
      // search itself receives an empty filter.
      if (searchString == "*")
      {
        searchString = "";
      }

      var searchParams = new TeamsUserSearchParameters { SearchString = searchString, SearchMode = (TeamsUserSearchMode)searchMode, MaxRecords = maxRecords };
      // The registration id tells the Teams tool which bot's context to search in.
      MsUser[] users = await teams.SearchMsUsers(botSettings.RegistrationId, searchParams);

      // The enum cast is valid because encVersion was checked with Enum.IsDefined, and each MsUser
      // becomes a TeamsUserModel via ParseTeamsUser.
      return WebApiResponseHelper.CreateResponse(users.Select(u => ParseTeamsUser(u)), (WebApiEncryptionVersion)encVersion);
    }

    /// <summary>
    /// searchStr is optional and defaults to an empty string. dateFilter must be a value defined in
    /// TeamsMeetingSearchDateFilter.
    /// </summary>
    [HttpGet]
    [Route("/api/teams/meetings")]
    [Produces("application/json")]
    [FeatureGate(nameof(Constants.FeatureFlags.MicrosoftTeams))]
    public async Task<ActionResult<string>> GetMeetings([FromQuery] string deviceName, [FromQuery] int accountIndex, [FromQuery] int studio, [FromQuery] int encVersion,
      [FromQuery] int dateFilter, [FromQuery] string searchStr = "", [FromQuery] int maxRecords = 255)
    {
      var loggerCtx = _logger.ForContext("DeviceName", deviceName)
                             .ForContext("Studio", studio);

      if (_collaborationServerConfig.IsBlockApiCall(Request))
      {
        loggerCtx.Warning("Web API {Route} access from public URL", "/api/teams/meetings");
        return Unauthorized();
      }

      loggerCtx.Verbose("Web API {Route}: Datefilter={DateFilter}", "/api/teams/meetings", dateFilter);

      // Unlike the user search, the search string is not checked here, so an empty or missing
      // value goes straight into the meeting search.
      if (string.IsNullOrEmpty(deviceName) || studio < 0 || !Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion) ||
          !Enum.IsDefined(typeof(TeamsMeetingSearchDateFilter), dateFilter) || maxRecords <= 0)
      {
        loggerCtx.Warning("Web API {Route}: Invalid input parameters", "/api/teams/meetings");
        return BadRequest();
      }

      if (!_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out CollaborationToolMsTeams teams))
      {
        loggerCtx.Warning("Web API {Route}: MS Teams is not configured.", "/api/teams/meetings");
        return TeamsNotConfiguredResult(encVersion);
      }

      TeamsBotRegistrationSettings botSettings = teams.GetBotRegistrationSettings(deviceName, studio);
      if (botSettings == null)
      {
        loggerCtx.Warning("Web API {Route}: Teams bot for device not found.", "/api/teams/meetings");
        return TeamsBotNotFoundResult(encVersion);
      }

      if (!IsTeamsBotConnected(botSettings.RegistrationId))
      {
        loggerCtx.Warning("Web API {Route}: Teams bot with registration-id {RegistrationId} is not connected.", "/api/teams/meetings", botSettings.RegistrationId);
        return TeamsBotNotConnectedResult(encVersion);
      }

      // The integer dateFilter is cast only after Enum.IsDefined has accepted it above.
      var searchParams = new TeamsMeetingSearchParameters { SearchString = searchStr, DateFilter = (TeamsMeetingSearchDateFilter)dateFilter, MaxRecords = maxRecords };
      MsOnlineMeeting[] meetings = await teams.SearchMsMeetings(botSettings.RegistrationId, searchParams);

      return WebApiResponseHelper.CreateResponse(meetings.Select(m => ParseTeamsMeeting(m)), (WebApiEncryptionVersion)encVersion);
    }

    /// <summary>
    /// Returns a single meeting object rather than a list, looked up by meetingId in the context of
    /// the device's bot.
    /// </summary>
    [HttpGet]
    [Route("/api/teams/meeting")]
    [Produces("application/json")]
    [FeatureGate(nameof(Constants.FeatureFlags.MicrosoftTeams))]
    public async Task<ActionResult<string>> GetMeeting([FromQuery] string deviceName, [FromQuery] int accountIndex, [FromQuery] int studio, [FromQuery] int encVersion,
      [FromQuery] string meetingId)
    {
      var loggerCtx = _logger.ForContext("DeviceName", deviceName)
                             .ForContext("Studio", studio);

      if (_collaborationServerConfig.IsBlockApiCall(Request))
      {
        loggerCtx.Warning("Web API {Route} access from public URL", "/api/teams/meeting");
        return Unauthorized();
      }

      loggerCtx.Verbose("Web API {Route}: MeetingId={MeetingId}", "/api/teams/meeting", meetingId);

      if (string.IsNullOrEmpty(deviceName) || studio < 0 || !Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion) || string.IsNullOrEmpty(meetingId))
      {
        loggerCtx.Warning("Web API {Route}: Invalid input parameters", "/api/teams/meeting");
        return BadRequest();
      }

      if (!_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out CollaborationToolMsTeams teams))
      {
        loggerCtx.Warning("Web API {Route}: MS Teams is not configured.", "/api/teams/meeting");
        return TeamsNotConfiguredResult(encVersion);
      }

      TeamsBotRegistrationSettings botSettings = teams.GetBotRegistrationSettings(deviceName, studio);
      if (botSettings == null)
      {
        loggerCtx.Warning("Web API {Route}: Teams bot for device not found.", "/api/teams/meeting");
        return TeamsBotNotFoundResult(encVersion);
      }

      if (!IsTeamsBotConnected(botSettings.RegistrationId))
      {
        loggerCtx.Warning("Web API {Route}: Teams bot with registration-id {RegistrationId} is not connected.", "/api/teams/meeting", botSettings.RegistrationId);
        return TeamsBotNotConnectedResult(encVersion);
      }

      MsOnlineMeeting meeting = await teams.SearchMsMeeting(botSettings.RegistrationId, meetingId);
      // A missing meeting yields 400 with INVALID_INPUT_PARAMETER, not 404.
      if (meeting == null)
      {
        loggerCtx.Warning("Web API {Route}: Teams meeting not found.", "/api/teams/meeting");
        return TeamsMeetingNotFoundResult(encVersion);
      }

      return WebApiResponseHelper.CreateResponse(ParseTeamsMeeting(meeting), (WebApiEncryptionVersion)encVersion);
    }

    /// <summary>
    /// This is the only action that validates accountIndex (it must be zero or more) and passes it
    /// on to the Teams tool.
    /// </summary>
    [HttpPost]
    [Route("/api/teams/meetings/join")]
    [Produces("application/json")]
    [FeatureGate(nameof(Constants.FeatureFlags.MicrosoftTeams))]
    public async Task<ActionResult<string>> JoinMeeting([FromQuery] string deviceName, [FromQuery] int accountIndex, [FromQuery] int studio, [FromQuery] int encVersion, [FromQuery] string meetingId)
    {
      // Account index and meeting id are added to the log context here, so every warning below
      // carries them.
      var loggerCtx = _logger.ForContext("DeviceName", deviceName)
                             .ForContext("AccountIndex", accountIndex)
                             .ForContext("Studio", studio)
                             .ForContext("MeetingId", meetingId);

      if (_collaborationServerConfig.IsBlockApiCall(Request))
      {
        loggerCtx.Warning("Web API {Route} access from public URL", "/api/teams/meetings/join");
        return Unauthorized();
      }

      loggerCtx.Verbose("Web API {Route}: MeetingId={MeetingId}", "/api/teams/meetings/join", meetingId);

      if (string.IsNullOrEmpty(deviceName) || accountIndex < 0 || studio < 0 || !Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion) || string.IsNullOrEmpty(meetingId))
      {
        loggerCtx.Warning("Web API {Route}: Invalid input parameters", "/api/teams/meetings/join");
        return BadRequest();
      }

      if (!_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out CollaborationToolMsTeams teams))
      {
        loggerCtx.Warning("Web API {Route}: MS Teams is not configured.", "/api/teams/meetings/join");
        return TeamsNotConfiguredResult(encVersion);
      }

      TeamsBotRegistrationSettings botSettings = teams.GetBotRegistrationSettings(deviceName, studio);
      if (botSettings == null)
      {
        loggerCtx.Warning("Web API {Route}: Teams bot registration for device not found.", "/api/teams/meetings/join");
        return TeamsBotNotFoundResult(encVersion);
      }

      if (!IsTeamsBotConnected(botSettings.RegistrationId))
      {
        loggerCtx.Warning("Web API {Route}: Teams bot with registration-id {BotRegistrationId} is not connected.", "/api/teams/meetings/join", botSettings.RegistrationId);
        return TeamsBotNotConnectedResult(encVersion);
      }

      // The meeting is looked up first so that the join uses the id, join URL and subject known to
      // Teams rather than values sent by the caller.
      MsOnlineMeeting meeting = await teams.SearchMsMeeting(botSettings.RegistrationId, meetingId);

      if (meeting == null)
      {
        // The warning names the bot's Teams user mail, since the meeting is searched in that bot's
        // context.
        loggerCtx.Warning("Web API {Route}: Teams meeting of user {Mail} not found.", "/api/teams/meetings/join", botSettings.TeamsUserMail);
        return TeamsMeetingNotFoundResult(encVersion);
      }

      // A false result from JoinMeeting becomes TEAMS_MEETING_JOIN_ERROR with an empty message.
      if (!await teams.JoinMeeting(botSettings.RegistrationId, accountIndex, meeting.Id, meeting.JoinUrl, meeting.Subject))
      {
        return WebApiResponseHelper.CreateErrorResponse(WebApiReturnCode.TEAMS_MEETING_JOIN_ERROR, "", (WebApiEncryptionVersion)encVersion);
      }

      // Success carries no payload: the response is built with null data in the requested
      // encryption version.
      return WebApiResponseHelper.CreateResponse(null, (WebApiEncryptionVersion)encVersion);
    }

    /// <summary>
    /// Fetches the Teams tool again rather than taking it as a parameter. It returns false when
    /// Teams is not configured, and true only when the registration's ConnectState equals
    /// Connected.
    /// </summary>
    private bool IsTeamsBotConnected(Guid registrationId)
    {
      return _collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out CollaborationToolMsTeams teams) &&
        teams.GetBotRegistrationInfo(registrationId).ConnectState == TeamsBotRegistrationConnectState.Connected;
    }

    /// <summary>
    /// Copies Graph user fields one to one into the API model. Only DisplayName has a fallback,
    /// null becoming "", while the other nulls pass through unchanged and TenantName is always
    /// empty.
    /// </summary>
    private TeamsUserModel ParseTeamsUser(MsUser user)
    {
      return new TeamsUserModel
      {
        UserId = user.Id,
        TenantId = user.TenantId,
        FirstName = user.GivenName,
        LastName = user.SurName,
        DisplayName = user.DisplayName ?? "",
        JobTitle = user.JobTitle,
        Email = user.Mail,
        City = user.City,
        PostalCode = user.PostalCode,
        Country = user.Country,
        CompanyName = user.CompanyName,
        UserType = user.UserType,
        PrincipalName = user.UserPrincipalName,
        PreferredLanguage = user.PreferredLanguage,
        MobilePhone = user.MobilePhone,
        TenantName = ""
      };
    }

    /// <summary>
    /// Attendees are flattened into one string with "|" between entries. For example, two attendees
    /// "a@x" and "b@y" give "a@x|b@y", and an empty attendee list gives "".
    /// </summary>
    private TeamsMeetingModel ParseTeamsMeeting(MsOnlineMeeting meeting)
    {
      return new TeamsMeetingModel
      {
        EventId = meeting.Id,
        Subject = meeting.Subject,
        StartTime = meeting.StartDateTime.DateTime,
        EndTime = meeting.EndDateTime.DateTime,
        Organizer = meeting.Organizer,
        Attendees = string.Join("|", meeting.Attendees),
        JoinUrl = meeting.JoinUrl,
        IsCancelled = meeting.IsCancelled
      };
    }

    /// <summary>
    /// Every result helper below returns 400 with a body from CreateErrorResponse in the caller's
    /// encryption version, differing only in return code and message.
    /// </summary>
    private ActionResult<string> UserSearchInExternOrgNotSupportedResult(int encVersion)
    {
      var jsonStr = WebApiResponseHelper.CreateErrorResponse(WebApiReturnCode.INVALID_INPUT_PARAMETER, "User search in extern organizations is not supported yet.", (WebApiEncryptionVersion)encVersion);
      return BadRequest(jsonStr);
    }

    /// <summary>
    /// Uses COLLABORATION_TOOL_NOT_AVAILABLE with an empty message when no Teams tool is
    /// configured.
    /// </summary>
    private ActionResult<string> TeamsNotConfiguredResult(int encVersion)
    {
      var jsonStr = WebApiResponseHelper.CreateErrorResponse(WebApiReturnCode.COLLABORATION_TOOL_NOT_AVAILABLE, "", (WebApiEncryptionVersion)encVersion);
      return BadRequest(jsonStr);
    }

    /// <summary>
    /// Shares TEAMS_NOT_CONNECTED with TeamsBotNotConnectedResult, so a client can tell a missing
    /// registration from a disconnected bot only by the message text.
    /// </summary>
    private ActionResult<string> TeamsBotNotFoundResult(int encVersion)
    {
      var jsonStr = WebApiResponseHelper.CreateErrorResponse(WebApiReturnCode.TEAMS_NOT_CONNECTED, "Teams bot config not found.", (WebApiEncryptionVersion)encVersion);
      return BadRequest(jsonStr);
    }

    private ActionResult<string> TeamsBotNotConnectedResult(int encVersion)
    {
      var jsonStr = WebApiResponseHelper.CreateErrorResponse(WebApiReturnCode.TEAMS_NOT_CONNECTED, "Teams bot is not connected.", (WebApiEncryptionVersion)encVersion);
      return BadRequest(jsonStr);
    }

    /// <summary>
    /// Meeting not found is reported as an input error, since the caller supplied the meetingId.
    /// </summary>
    private ActionResult<string> TeamsMeetingNotFoundResult(int encVersion)
    {
      var jsonStr = WebApiResponseHelper.CreateErrorResponse(WebApiReturnCode.INVALID_INPUT_PARAMETER, "Teams meeting not found.", (WebApiEncryptionVersion)encVersion);
      return BadRequest(jsonStr);
    }
  }
}
