/*
 * Models a license bound to one device: a format version, the device name, and one line per
 * account index that lists studio numbers and whether they are licensed. Parse turns JSON into a
 * payload. When the text is missing, malformed, of another version or for another device, it
 * returns an empty payload bound to the given device instead. Serialize writes a normalized form,
 * with lines sorted by account and studios deduplicated and sorted, so equal contents give equal
 * text. SetLine edits lines in place, and the two queries read them.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace BravoTo.Module.Common.Licensing
{
    public class InvitationToolLicenseLine
    {
        public int AccountIndex { get; set; }
        public List<int> Studios { get; set; } = new List<int>();
        public bool Licensed { get; set; }
    }

    public class InvitationToolLicensePayload
    {
        /// <summary>
        /// Parse accepts only payloads whose V equals CurrentVersion.
        /// </summary>
        public int V { get; set; } = 1;
        public string DeviceName { get; set; } = string.Empty;
        public List<InvitationToolLicenseLine> Lines { get; set; } = new List<InvitationToolLicenseLine>();

        public const int CurrentVersion = 1;

        public static InvitationToolLicensePayload Parse(string plainText, string deviceName)
        {
            // Returned on every rejection, so callers always get a usable object whose studio
            // queries answer false.
            var empty = new InvitationToolLicensePayload { DeviceName = deviceName ?? string.Empty };
            if (string.IsNullOrEmpty(plainText) || string.IsNullOrEmpty(deviceName))
            {
                return empty;
            }

            InvitationToolLicensePayload? p;
            try
            {
                // JSON text "null" deserializes to null rather than throwing; the check below
                // covers that case.
                p = JsonConvert.DeserializeObject<InvitationToolLicensePayload>(plainText);
            }
            catch (JsonException)
            {
                return empty;
            }

            // Ordinal comparison means the device names must match exactly, including case.
            if (p == null || p.V != CurrentVersion || !string.Equals(p.DeviceName, deviceName, System.StringComparison.Ordinal))
            {
                return empty;
            }

            // JSON can carry null for the list or for single entries; normalizing both here lets
            // later code iterate without null checks.
            p.Lines = (p.Lines ?? new List<InvitationToolLicenseLine>())
                .Where(l => l != null).ToList();
            foreach (var line in p.Lines)
            {
                line.Studios ??= new List<int>();
            }

            return p;
        }

        public string Serialize()
        {
            // Builds a copy instead of sorting in place, so this instance is left unchanged and V
            // is forced to CurrentVersion; e.g. studios [5, 2, 5] are written as [2, 5].
            var clean = new InvitationToolLicensePayload
            {
                V = CurrentVersion,
                DeviceName = DeviceName ?? string.Empty,
                Lines = (Lines ?? new List<InvitationToolLicenseLine>())
                    .Where(l => l != null)
                    .OrderBy(l => l.AccountIndex)
                    .Select(l => new InvitationToolLicenseLine
                    {
                        AccountIndex = l.AccountIndex,
                        Studios = (l.Studios ?? new List<int>()).Distinct().OrderBy(s => s).ToList(),
                        Licensed = l.Licensed
                    })
                    .ToList()
            };
            return JsonConvert.SerializeObject(clean, Formatting.None);
        }

        public void SetLine(int accountIndex, IEnumerable<int> studios, bool licensed)
        {
            Lines ??= new List<InvitationToolLicenseLine>();
            // Replace the whole line.
            Lines.RemoveAll(l => l == null || l.AccountIndex == accountIndex);
            // The new line is appended at the end, so Lines follows edit order until Serialize
            // sorts it by account.
            Lines.Add(new InvitationToolLicenseLine
            {
                AccountIndex = accountIndex,
                Studios = (studios ?? Enumerable.Empty<int>()).Distinct().OrderBy(s => s).ToList(),
                Licensed = licensed
            });
        }

        public bool IsStudioLicensed(int studio)
        {
            // Needs a line that is both licensed and lists the studio; an unlicensed line that
            // lists it does not count.
            return (Lines ?? new List<InvitationToolLicenseLine>()).Any(l =>
                l != null && l.Licensed && l.Studios != null && l.Studios.Contains(studio));
        }

        public bool IsAnyStudioLicensed()
        {
            return (Lines ?? new List<InvitationToolLicenseLine>()).Any(l =>
                l != null && l.Licensed && l.Studios != null && l.Studios.Count > 0);
        }
    }
}
