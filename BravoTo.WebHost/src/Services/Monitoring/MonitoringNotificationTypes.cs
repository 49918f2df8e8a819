/*
 * Defines a keyed, named monitor check that asynchronously yields results, and two alert severity
 * levels.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Services.Monitoring
{
    public interface IMonitorCheck
    {
        string Key { get; }
        string DisplayName { get; }
        /// <summary>
        /// One check can return several results.
        /// </summary>
        Task<IEnumerable<MonitorCheckResult>> CheckAsync();
    }

    public enum MonitorAlertLevel { Warning, Critical }
}
