/*
 * Folds one incoming zone configuration into the stored zone array without changing any stored
 * object. Merge walks the stored zones in order. A zone with the same device and zone id is
 * replaced in place by incoming. Other zones of that device lose any studio that incoming lists,
 * and all remaining zones pass through unchanged. WithoutStudios does the stripping, and if no
 * stored zone matched, incoming is appended.
 */
using BravoTo.Module.Configuration.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravoTo.Module.Configuration
{
    internal static class HybridZoneConfigurationMerge
    {
        /// <summary>
        /// Example: stored A (dev1, zone 1, studios 1,2) and B (dev1, zone 2, studio 3), with
        /// incoming dev1 zone 2 holding studios 2,3. A becomes a copy with only studio 1, B is
        /// replaced by incoming, and the result is [A', incoming].
        /// </summary>
        internal static CS_HybridZoneConfiguration[] Merge(CS_HybridZoneConfiguration[] storedConfigurations, CS_HybridZoneConfiguration incoming)
        {
            CS_HybridZoneConfiguration[] resultConfigurations = storedConfigurations ?? Array.Empty<CS_HybridZoneConfiguration>();

            if (incoming == null)
            {
                // A null incoming returns the stored array itself, null entries included, or an
                // empty array when stored was null.
                return resultConfigurations;
            }

            // Holds the studio numbers of incoming, skipping null studios; an empty set means no
            // other zone is stripped.
            HashSet<int> incomingStudioKeys = new HashSet<int>((incoming.Studios ?? Array.Empty<CS_HybridStudioConfiguration>())
                .Where(s => s != null)
                .Select(s => s.Studio));

            List<CS_HybridZoneConfiguration> mergedConfigurations = new List<CS_HybridZoneConfiguration>(resultConfigurations.Length + 1);
            bool replacedAnyStudio = false;

            foreach (CS_HybridZoneConfiguration storedConfiguration in resultConfigurations)
            {
                if (storedConfiguration == null)
                {
                    // Null stored entries are dropped from the merged result.
                    continue;
                }

                // string.Equals is ordinal and case-sensitive, and two null ids count as the same
                // device.
                bool sameDevice = string.Equals(storedConfiguration.HybridDeviceId, incoming.HybridDeviceId);
                if (sameDevice && storedConfiguration.ZoneId == incoming.ZoneId)
                {
                    mergedConfigurations.Add(incoming);
                    replacedAnyStudio = true;
                    continue;
                }

                if (sameDevice && incomingStudioKeys.Count > 0)
                {
                    mergedConfigurations.Add(WithoutStudios(storedConfiguration, incomingStudioKeys));
                    continue;
                }

                mergedConfigurations.Add(storedConfiguration);
            }

            if (!replacedAnyStudio)
            {
                // Added last only when no stored zone had the same device and zone id.
                mergedConfigurations.Add(incoming);
            }

            return mergedConfigurations.ToArray();
        }

        private static CS_HybridZoneConfiguration WithoutStudios(CS_HybridZoneConfiguration zoneConfiguration, HashSet<int> studiosToRemove)
        {
            CS_HybridStudioConfiguration[] currentStudios = zoneConfiguration.Studios ?? Array.Empty<CS_HybridStudioConfiguration>();
            CS_HybridStudioConfiguration[] filteredStudios = currentStudios
                .Where(s => s != null && !studiosToRemove.Contains(s.Studio))
                .ToArray();

            // A null studio entry counts as removed and forces a copy, while a null Studios array
            // returns the original zone.
            if (filteredStudios.Length == currentStudios.Length)
            {
                // Nothing to remove – keep the original instance (no copy needed).
                return zoneConfiguration;
            }

            // Building a new zone instead of editing the stored one leaves the caller's objects
            // intact; UnassignedCallerLines still points at the same array.
            return new CS_HybridZoneConfiguration
            {
                HybridDeviceId = zoneConfiguration.HybridDeviceId,
                SchemaVersion = zoneConfiguration.SchemaVersion,
                SourceVersion = zoneConfiguration.SourceVersion,
                UpdatedUtc = zoneConfiguration.UpdatedUtc,
                ZoneId = zoneConfiguration.ZoneId,
                ZoneName = zoneConfiguration.ZoneName,
                Studios = filteredStudios,
                UnassignedCallerLines = zoneConfiguration.UnassignedCallerLines,
            };
        }
    }
}
