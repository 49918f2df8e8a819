/*
 * Delegate signatures for change notifications: user and calendar-event updates carry an optional
 * Graph ChangeType and identifiers, while the others signal out-of-sync resources or newly created
 * subscriptions.
 */
using Microsoft.Graph.Models;

namespace BravoTo.Modules.GraphApiInterface
{
    public class GraphApiUpdateDelegates
    {
        public delegate void UsersUpdateDelegate(ChangeType? changeType, string userId);

        public delegate void CalendarEventUpdateDelegate(ChangeType? changeType, string userId, string eventId);

        public delegate void UsersCalendarResourceOutOfSyncDelegate(string userId);

		public delegate void UsersSubscriptionCreatedDelegate();

		public delegate void UsersResourceOutOfSyncDelegate();

		public delegate void CalendarSubscriptionCreatedDelegate(string userId);
	}
}
