/*
 * Wraps a Microsoft Graph client that authenticates with a client secret, and maps Graph users,
 * calendar events and organizations into the module's own models. The constructor validates the
 * configuration and builds one GraphServiceClient that every query method reuses. Public lookups
 * clamp their limits, escape search text into OData filters, apply a short timeout and pass
 * results through the static Parse methods; Graph errors propagate to callers. TestApiAccess runs
 * the tenant, user and calendar probes in turn under one shared timeout and records each outcome
 * instead of throwing.
 */
using Azure.Identity;
using BravoTo.Module.GraphApiInterface.Models;
using BravoTo.Modules.GraphApiInterface.Models;
using Microsoft.Graph;
using Microsoft.Graph.Organization;
using Microsoft.Graph.Users.Item;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BravoTo.Modules.GraphApiInterface
{
    public class GraphApiClient
        : IGraphApiClient
    {
        #region Constructors

        /// <summary>
        /// Throws ArgumentNullException for a null config and ArgumentException when AppId,
        /// AppSecret or TenantId is null or empty; no network call happens here, so bad credentials
        /// only surface on the first query.
        /// </summary>
        public GraphApiClient(GraphApiConfig config, ILogger? logger = null)
        {
            if (config == null)
            {
                throw new ArgumentNullException();
            }

            if (string.IsNullOrEmpty(config.AppId) || string.IsNullOrEmpty(config.AppSecret) || string.IsNullOrEmpty(config.TenantId))
            {
                throw new ArgumentException();
            }

            Config = config;

			_logger = logger;

			var scopes = new[]
			{
				// Use .default to request all scopes
				"https://graph.microsoft.com/.default"
			};

			var options = new ClientSecretCredentialOptions
			{
				AuthorityHost = AzureAuthorityHosts.AzurePublicCloud,
			};

			// The credential gets tokens for the app itself against the public Azure cloud, so
			// queries run with application permissions rather than on behalf of a signed-in user.
			var creds = new ClientSecretCredential(
				config.TenantId, config.AppId, config.AppSecret, options);

			GraphServiceClient = new GraphServiceClient(creds, scopes);
		}

		#endregion

		#region Properties

		public GraphApiConfig Config { get; }

        public GraphServiceClient GraphServiceClient { get; }

		#endregion

		#region Public methods

		/// <summary>
		/// Returns up to maxRecords users that have a mail address, sorted by display name. The
		/// search text is matched as a prefix of display name, given name, surname, mail or user
		/// principal name; an empty search or "*" sends no filter. Users without Mail are dropped
		/// after Top is applied, so fewer than maxRecords may come back.
		/// </summary>
		public async Task<List<MsUser>> GetUsers(string searchStr = "", int maxRecords = MaxUserRecords)
        {
            if (GraphServiceClient == null)
            {
                return new List<MsUser>();
            }

			// The request is cancelled after 7 seconds, which reaches the caller as a cancellation
			// exception.
			var cts = new CancellationTokenSource(TimeSpan.FromSeconds(7));

			searchStr = searchStr ?? "";
            // Out-of-range limits fall back to the cap: 0 or 300 become 255, while 10 stays 10.
            maxRecords = (maxRecords < 1 || maxRecords > MaxUserRecords) ? MaxUserRecords : maxRecords;

            // Single quotes are doubled so the text stays one OData string literal: O'Neil becomes
            // O''Neil.
            string escapedSearchStr = searchStr.Replace("'", "''");

            string filter = $"startswith(displayName,'{escapedSearchStr}') or " +
                $"startswith(givenName,'{escapedSearchStr}') or " +
                $"startswith(surname,'{escapedSearchStr}') or " +
                $"startswith(mail,'{escapedSearchStr}') or " +
                $"startswith(userPrincipalName,'{escapedSearchStr}')";

			try
			{
				var items = await GraphServiceClient.Users.GetAsync((requestConfig) =>
				{
                    // Graph expects this header for advanced directory queries; it is sent whether
                    // or not a filter is set.
                    requestConfig.Headers.Add("ConsistencyLevel", "eventual");

					requestConfig.QueryParameters.Select = _userSearchSelectParameters;
					requestConfig.QueryParameters.Top = maxRecords;

					if (!string.IsNullOrEmpty(searchStr) && !searchStr.Equals("*"))
					{
						requestConfig.QueryParameters.Filter = filter;
					}
				}, cts.Token);

                return items
                    .Value.Where(u => !string.IsNullOrEmpty(u.Mail))
                    .Select(u => ParseUser(u, Config.TenantId))
                    .OrderBy(u => u.DisplayName)
                    .ToList();
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Looks a user up by ID or principal name through Users[...]; returns null without calling
		/// Graph for a null or empty argument, and Graph errors propagate.
		/// </summary>
		public async Task<MsUser> GetUser(string userIdOrMail)
		{
			if (GraphServiceClient == null || string.IsNullOrEmpty(userIdOrMail))
			{
				return null;
			}

			var cts = new CancellationTokenSource(TimeSpan.FromSeconds(7));

			try
			{
				var user = await GraphServiceClient.Users[userIdOrMail].GetAsync(requestConfig =>
				{
					requestConfig.QueryParameters.Select = _userSearchSelectParameters;
				}, cts.Token);

                if (user == null)
                {
                    return null;
                }

				return ParseUser(user, Config.TenantId);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Returns online meetings from the user's calendar view, newest start first, limited to
		/// maxRecords before events without online-meeting data are dropped. Values above 64 fall
		/// to 64, so a call through the interface with its default of 255 also requests at most 64.
		/// </summary>
		public async Task<List<MsOnlineMeeting>> GetMeetings(string userIdOrMail, EventDateFilter dateFilter = default, string searchStr = "", int maxRecords = MaxMeetingRecords)
		{
			if (GraphServiceClient == null || string.IsNullOrEmpty(userIdOrMail))
			{
				return new List<MsOnlineMeeting>();
			}

			var cts = new CancellationTokenSource(TimeSpan.FromSeconds(7));

			searchStr = string.IsNullOrWhiteSpace(searchStr) ? "" : searchStr;
			maxRecords = (maxRecords < 1 || maxRecords > MaxMeetingRecords) ? MaxMeetingRecords : maxRecords;

			string escapedSearchStr = searchStr.Replace("'", "''");

			// Any value other than these three uses the wide window below.
			bool useDateFilter = (
				dateFilter == EventDateFilter.TODAY ||
				dateFilter == EventDateFilter.WEEK ||
				dateFilter == EventDateFilter.MONTH);

			var today = DateTime.Today;
			DateTime startDate;
			DateTime endDate;
			if (!useDateFilter)
			{
				// Without a date filter the window is one month back to three months ahead, and
				// recurring series appear as their individual occurrences within that window.
				startDate = today.AddMonths(-1);
				endDate = today.AddMonths(3);
			}
			else
			{
				startDate = today;
				// WEEK ends at the midnight that starts the next Sunday: on a Wednesday (DayOfWeek
				// 3) that is today plus 4 days, on a Sunday (0) today plus 7. TODAY ends at
				// midnight tonight, and MONTH one calendar month ahead.
				endDate = (dateFilter == EventDateFilter.TODAY) ? today.AddDays(1) :
					(dateFilter == EventDateFilter.WEEK) ? today.AddDays(7 - (int) today.DayOfWeek) :
						(dateFilter == EventDateFilter.MONTH) ? today.AddMonths(1) : today;
			}

			try
			{
				var items = await GraphServiceClient.Users[userIdOrMail].Calendar.CalendarView.GetAsync((requestConfig) =>
				{
                    requestConfig.Headers.Add("ConsistencyLevel", "eventual");

					requestConfig.QueryParameters.Select = _meetingSearchSelectParameters;
					// The subject filter is always sent; with no search text it becomes
					// startswith(subject,'').
					requestConfig.QueryParameters.Filter = $"startswith(subject,'{escapedSearchStr}')";
					if (!useDateFilter)
					{
						requestConfig.QueryParameters.Filter += " and type ne 'seriesMaster'";
					}
					requestConfig.QueryParameters.Orderby = new[] { "start/dateTime desc" };
					requestConfig.QueryParameters.Top = maxRecords;
					// DateTime.Today has local kind, so the round-trip strings carry the server's
					// local offset and the window follows the server's clock.
					requestConfig.QueryParameters.StartDateTime = startDate.ToString("o");
					requestConfig.QueryParameters.EndDateTime = endDate.ToString("o");
				}, cts.Token);

				// Only events with online-meeting data are kept, because ParseMeeting reads the
				// join URL from it.
				return items.Value.Where(e => e.OnlineMeeting != null)
					.Select(e => ParseMeeting(e))
					.ToList();
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Reads one event by ID from the user's events; returns null for empty arguments, for a
		/// missing response, or for an event that is not an online meeting.
		/// </summary>
		public async Task<MsOnlineMeeting?> GetMeeting(string userIdOrMail, string eventId)
		{
			if (GraphServiceClient == null || string.IsNullOrEmpty(userIdOrMail) || string.IsNullOrEmpty(eventId))
			{
				return null;
			}

			var cts = new CancellationTokenSource(TimeSpan.FromSeconds(7));

			try
			{
				var evt = await GraphServiceClient.Users[userIdOrMail].Events[eventId].GetAsync((requestConfig) =>
				{
                    requestConfig.Headers.Add("ConsistencyLevel", "eventual");

					requestConfig.QueryParameters.Select = _meetingSearchSelectParameters;
				}, cts.Token);

                if (evt == null)
                {
                    return null;
                }

				if (evt.OnlineMeeting == null)
				{
					return null;
				}

				return ParseMeeting(evt);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Returns the first organization Graph lists, or null when the list is empty; the caller's
		/// token is passed through so TestApiAccess can bound the call.
		/// </summary>
		public async Task<MsTenant?> GetTenant(CancellationToken cancellationToken = default)
		{
			if (GraphServiceClient == null)
			{
				return null;
			}

			try
			{
				var orgs = await GraphServiceClient.Organization.GetAsync(cancellationToken: cancellationToken);
				var org = orgs.Value.FirstOrDefault();
                if (org == null)
                {
                    return null;
                }

                return ParseTenant(org);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Each probe runs in its own try block, so a failure in one is recorded and the next still
		/// runs. Success on the whole result stays true once the client exists; callers read the
		/// three nested results for per-area outcomes.
		/// </summary>
		public async Task<GraphApiAccessTestResult?> TestApiAccess(string userIdOrMail)
        {
            // One 10-second budget is shared by all three probes, so a slow tenant call leaves
            // less time for the user and calendar calls.
            var cancellationSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var ct = cancellationSource.Token;

            if (GraphServiceClient == null)
            {
                return new GraphApiAccessTestResult()
                {
                    Success = false,
                    GlobalErrorMessage = "Client was null",
                };
            }

			var returnValue = new GraphApiAccessTestResult()
			{
				Success = true,
			};

			_logger?.Verbose("Start Graph API test...");

			try
			{
				var testValue = await GetTenant(ct);
				// If GetTenant returns null, reading DisplayName throws, and the catch below
				// records that as a tenant failure.
				_logger?.Verbose("Graph API test: tenant information successfully received: {TenantName}.", testValue.DisplayName);

                returnValue.TenantResult.Success = true;
                returnValue.TenantResult.TenantName = testValue.DisplayName;
            }
            catch (Exception ex)
            {
                _logger?.Verbose(ex, "Test Graph API tenant access.");

                returnValue.TenantResult.Success = false;
                returnValue.TenantResult.ErrorMessage = ex.Message;
            }

			try
			{
				var testValue = await GetUsersWithoutFilter(ct);
				_logger?.Verbose("Graph API test: users successfully received.");

				returnValue.UserResult.Success = true;
				returnValue.UserResult.UserCount = testValue.Count;
			}
			catch (Exception ex)
			{
				_logger?.Verbose(ex, "Test Graph API user access.");

				returnValue.UserResult.Success = false;
				returnValue.UserResult.ErrorMessage = ex.Message;
			}

			try
			{
				// With an empty userIdOrMail no request is made, and the probe reports success
				// with a count of 0.
				var testValue = await GetMeetingsWithoutFilter(userIdOrMail, ct);
				_logger?.Verbose("Graph API test: calendar events successfully received.");

				returnValue.CalendarResult.Success = true;
				returnValue.CalendarResult.CalendarEntriesCount = testValue.Count;
			}
			catch (Exception ex)
			{
				_logger?.Verbose(ex, "Test Graph API calendar access.");

				returnValue.CalendarResult.Success = false;
				returnValue.CalendarResult.ErrorMessage = ex.Message;
			}

            return returnValue;
		}
        #endregion

        #region Private methods

        /// <summary>
        /// Fetches the first five users with Graph's default fields and no mail filter; the access
        /// test uses only their count.
        /// </summary>
        private async Task<List<MsUser>> GetUsersWithoutFilter(CancellationToken cancellationToken = default)
		{
			if (GraphServiceClient == null)
			{
				return new List<MsUser>();
			}

			try
			{
				var items = await GraphServiceClient.Users.GetAsync((requestConfig) =>
				{
					requestConfig.QueryParameters.Top = 5;
				}, cancellationToken);

				return items.Value
					.Select(u => ParseUser(u, Config.TenantId))
					.ToList();
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Queries a window from 12 months back to 12 months ahead, five events at most, and keeps
		/// only those with online-meeting data, so the count lies between 0 and 5.
		/// </summary>
		private async Task<List<MsOnlineMeeting>> GetMeetingsWithoutFilter(string userIdOrMail, CancellationToken cancellationToken = default)
		{
			if (GraphServiceClient == null || string.IsNullOrEmpty(userIdOrMail))
			{
				return new List<MsOnlineMeeting>();
			}

			try
			{
				var items = await GraphServiceClient.Users[userIdOrMail].Calendar.CalendarView.GetAsync((requestConfig) =>
				{
					requestConfig.QueryParameters.Top = 5;
					requestConfig.QueryParameters.StartDateTime = DateTime.Today.AddMonths(-12).ToString("o");
					requestConfig.QueryParameters.EndDateTime = DateTime.Today.AddMonths(12).ToString("o");
				}, cancellationToken);

				return items.Value.Where(e => e.OnlineMeeting != null)
					.Select(e => ParseMeeting(e))
					.ToList();
			}
			catch
			{
				throw;
			}
		}

		#endregion

		#region Private static methods

		/// <summary>
		/// Copies the selected fields one to one; TenantId comes from the configuration, not from
		/// the user record, and IsGuest is a case-sensitive comparison with "Guest".
		/// </summary>
		private static MsUser ParseUser(Microsoft.Graph.Models.User user, string tenantId)
        {
			return new MsUser()
			{
                Id = user.Id,
				TenantId = tenantId,
				GivenName = user.GivenName,
				JobTitle = user.JobTitle,
				Mail = user.Mail,
				MobilePhone = user.MobilePhone,
				City = user.City,
				CompanyName = user.CompanyName,
				Country = user.Country,
				DisplayName = user.DisplayName,
				UserType = user.UserType,
				UserPrincipalName = user.UserPrincipalName,
				PostalCode = user.PostalCode,
				PreferredLanguage = user.PreferredLanguage,
				SurName = user.Surname,
                IsGuest = user.UserType == "Guest",
			};
		}

		/// <summary>
		/// Start and end strings are parsed as UTC DateTime, then stored as DateTimeOffset with a
		/// zero offset.
		/// </summary>
		private static MsOnlineMeeting ParseMeeting(Microsoft.Graph.Models.Event evt)
        {
			// Callers pass only events whose OnlineMeeting is set, since JoinUrl is read from it;
			// a missing IsCancelled counts as false.
			return new MsOnlineMeeting()
			{
				Id = evt.Id,
				Subject = evt.Subject,
				JoinUrl = evt.OnlineMeeting.JoinUrl,
				StartDateTime = DateTime.Parse(evt.Start.DateTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
				EndDateTime = DateTime.Parse(evt.End.DateTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
				Organizer = evt.Organizer.EmailAddress.Address,
				Attendees = evt.Attendees.Select(a => a.EmailAddress.Address).ToArray(),
				IsCancelled = evt.IsCancelled.GetValueOrDefault(false),
			};
		}

		private static MsTenant ParseTenant(Microsoft.Graph.Models.Organization org)
		{
			// FullName takes the first verified domain's name, or null when none is listed.
			return new MsTenant()
			{
				Id = org.Id,
				DisplayName = org.DisplayName,
				FullName = org.VerifiedDomains.FirstOrDefault()?.Name,
				TenantType = org.TenantType,
			};
		}

		#endregion

		#region Private fields

		/// <summary>
		/// Upper bound, and fallback for out-of-range values, of GetUsers' maxRecords.
		/// </summary>
		private const int MaxUserRecords = 255;

		/// <summary>
		/// Upper bound, and fallback for out-of-range values, of GetMeetings' maxRecords.
		/// </summary>
		private const int MaxMeetingRecords = 64;

		/// <summary>
		/// Optional; every log call goes through ?. so a null logger produces no output.
		/// </summary>
		private readonly ILogger? _logger;

		/// <summary>
		/// Limits user queries to exactly the fields ParseUser reads.
		/// </summary>
		private static readonly string[] _userSearchSelectParameters = new[] { "id", "givenName", "jobTitle", "mail", "mobilePhone", "city",
            "companyName", "country", "displayName", "userType", "userPrincipalName", "postalCode", "preferredLanguage", "surname" };

		/// <summary>
		/// Covers every field ParseMeeting reads, plus type.
		/// </summary>
		private static readonly string[] _meetingSearchSelectParameters = new[] { "id", "subject", "onlineMeeting", "start", "end", "organizer",
			"attendees", "isCancelled", "type" };

		#endregion
	}
}
