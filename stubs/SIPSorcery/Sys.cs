// Stand-in for the SIPSorcery library (not served by NuGet): logging hook and string helper that
// 012 calls. Written from the callers.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SIPSorcery
{
    public static class LogFactory
    {
        private static ILoggerFactory _factory = NullLoggerFactory.Instance;

        public static void Set(ILoggerFactory factory)
        {
            _factory = factory ?? NullLoggerFactory.Instance;
        }

        internal static ILogger CreateLogger(string name)
        {
            return _factory.CreateLogger(name);
        }
    }
}

namespace SIPSorcery.Sys
{
    public static class StringExtensions
    {
        public static bool IsNullOrBlank(this string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }
    }
}
