/*
 * DispatchProxy-based fake for any interface. Event subscriptions are stored by event name, and
 * every other member call is logged in Calls and answered by the Answer delegate. Tests get a
 * proxy and its fake from Create, hand the proxy to the code under test, raise its events with
 * Raise and then inspect Calls.
 */
using System.Reflection;

namespace BravoTo.TeamsBot.Tests
{
    /// <summary>
    /// Interface fake for the media platform's sockets and session: keeps subscribed event
    /// handlers so a test can raise them, and answers calls through Answer.
    /// </summary>
    public class FakeSocket : DispatchProxy
    {
        private readonly Dictionary<string, Delegate> _events = new Dictionary<string, Delegate>();
        /// <summary>
        /// The default answer is null; for value-type results Invoke turns that into the type's
        /// default.
        /// </summary>
        public Func<string, object[], object> Answer = (name, args) => null;
        public List<(string Name, object[] Args)> Calls = new List<(string, object[])>();

        public static (T Proxy, FakeSocket Fake) Create<T>()
        {
            var proxy = DispatchProxy.Create<T, FakeSocket>();
            return (proxy, (FakeSocket)(object)proxy);
        }

        public void Raise(string eventName, EventArgs args)
        {
            // Handlers receive this fake as sender, not the typed proxy; an event with no handler
            // is skipped.
            _events.GetValueOrDefault(eventName)?.DynamicInvoke(this, args);
        }

        public bool HasHandler(string eventName) => _events.GetValueOrDefault(eventName) != null;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            // Event accessors arrive as add_Name and remove_Name; cutting off the prefix keys the
            // store by the event name that Raise and HasHandler use.
            if (method.Name.StartsWith("add_"))
            {
                _events[method.Name[4..]] = Delegate.Combine(_events.GetValueOrDefault(method.Name[4..]), (Delegate)args[0]);
                return null;
            }
            if (method.Name.StartsWith("remove_"))
            {
                _events[method.Name[7..]] = Delegate.Remove(_events.GetValueOrDefault(method.Name[7..]), (Delegate)args[0]);
                return null;
            }
            Calls.Add((method.Name, args));
            var result = Answer(method.Name, args);
            // A null for a value-type return would fail when the proxy unboxes it, so a default
            // instance is returned instead; void is excluded.
            if (result == null && method.ReturnType.IsValueType && method.ReturnType != typeof(void))
                return Activator.CreateInstance(method.ReturnType);
            return result;
        }
    }
}
