using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Graph.Contracts;
using Microsoft.Graph.Models;

namespace BravoTo.Module.MicrosoftTeamsBot.Helpers
{
    /// <summary>
    /// Reads a Teams meeting join URL of the form
    /// https://host/l/meetup-join/{thread id}/{message id}?context={"Tid":"..","Oid":".."}
    /// (URL-encoded as Teams hands it out).
    /// </summary>
    public static class OnlineMeetingHelper
    {
        private static readonly Regex JoinUrlRegex = new Regex(
            "^https://[^/]+/l/meetup-join/(?<thread>[^/]+)/(?<message>[^/?]+)\\?context=(?<context>\\{.*\\})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// True for a join URL that ParseJoinUrl can read; false for anything else, such as the id
        /// of a call.
        /// </summary>
        public static bool IsMeetingJoinUrl(string joinUrl)
        {
            return !string.IsNullOrEmpty(joinUrl) && JoinUrlRegex.IsMatch(Uri.UnescapeDataString(joinUrl));
        }

        /// <summary>
        /// Returns the meeting chat (thread and message) and the organizer, whose user identity
        /// carries the organizer's tenant.
        /// </summary>
        /// <exception cref="ArgumentException">The text is no meeting join URL.</exception>
        public static (ChatInfo, MeetingInfo) ParseJoinUrl(string joinUrl)
        {
            var match = string.IsNullOrEmpty(joinUrl) ? Match.Empty : JoinUrlRegex.Match(Uri.UnescapeDataString(joinUrl));
            if (!match.Success)
            {
                throw new ArgumentException($"Join URL cannot be parsed: {joinUrl}.", nameof(joinUrl));
            }

            var context = JsonSerializer.Deserialize<JoinContext>(match.Groups["context"].Value,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            var chatInfo = new ChatInfo
            {
                ThreadId = match.Groups["thread"].Value,
                MessageId = match.Groups["message"].Value,
                ReplyChainMessageId = context?.MessageId
            };

            var organizer = new Identity { Id = context?.Oid };
            organizer.SetTenantId(context?.Tid);
            var meetingInfo = new OrganizerMeetingInfo
            {
                Organizer = new IdentitySet { User = organizer }
            };

            return (chatInfo, meetingInfo);
        }

        private class JoinContext
        {
            public string Tid { get; set; }
            public string Oid { get; set; }
            public string MessageId { get; set; }
        }
    }
}
