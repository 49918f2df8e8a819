/*
 * Counts login attempts per key in fixed one-minute windows that start at the first attempt,
 * allowing ten per window.
 */
using System.Collections.Concurrent;

namespace WebRtcInvitationModule.Services;

/// <summary>
/// Sliding window rate limiter for the login page (brute force protection).
/// </summary>
public class LoginRateLimiter
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    private const int MaxAttemptsPerWindow = 10;
    private readonly ConcurrentDictionary<string, (int Count, DateTime WindowStart)> _attempts = new();

    public bool IsAllowed(string key)
    {
        var now = DateTime.UtcNow;
        // Blocked attempts still count. The eleventh call within a minute returns false until more
        // than a minute has passed since the window started.
        var entry = _attempts.AddOrUpdate(key,
            _ => (1, now),
            (_, existing) => now - existing.WindowStart > Window
                ? (1, now)
                : (existing.Count + 1, existing.WindowStart));
        return entry.Count <= MaxAttemptsPerWindow;
    }
}
