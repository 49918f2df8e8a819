using System.Collections.Concurrent;

namespace BravoTo.WebHost.Services;

/// <summary>
/// Caches the last-known WhatsApp profile name for each phone number.
/// </summary>
public static class WhatsAppProfileNameCache
{
    /// <summary>
    /// Process-wide and never evicted, so the cache grows with each distinct normalised number. The
    /// concurrent dictionary lets callers on any thread read and write it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _knownProfileNames = new();

    /// <summary>Normalises a phone number by stripping +, spaces and dashes.</summary>
    public static string Normalize(string phone) =>
        phone?.Replace("+", "").Replace(" ", "").Replace("-", "").Trim();

    /// <summary>Remembers (or updates) the latest known profile name for a phone number.</summary>
    public static void Remember(string phone, string profileName)
    {
        // Empty names and the literal "Unknown" are ignored, so a placeholder never replaces a
        // real name already cached.
        if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(profileName) || profileName == "Unknown")
            return;
        // Keys are normalised, so "+1 555-0100" and "15550100" share one entry. The last writer
        // wins.
        _knownProfileNames[Normalize(phone)] = profileName;
    }

    /// <summary>Returns the cached profile name, or false if not known.</summary>
    public static bool TryGet(string phone, out string profileName) =>
        _knownProfileNames.TryGetValue(Normalize(phone), out profileName);
}
