/*
 * Holds a social media user. It has a local int Id separate from the string UserId, and nullable
 * follower and following counts.
 */
using System;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThSmTwitterUser
    {
        public int Id { get; set; }
        public string UserId { get; set; }
        public DateTime? UserAccountCreatedAt { get; set; }
        public string UserName { get; set; }
        public string UserScreenName { get; set; }
        public string UserLocation { get; set; }
        public string UserImage { get; set; }
        public int? UserFollowers { get; set; }
        public int? UserFollowing { get; set; }
    }
}
