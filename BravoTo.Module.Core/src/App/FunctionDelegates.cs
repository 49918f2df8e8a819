/*
 * Declares handler signatures for data rate updates, error messages, hybrid device configuration
 * changes and PBX account changes, each taking one argument.
 */
using BravoTo.Module.Core.Models;

namespace BravoTo.Module.Core.App
{
    public static class FunctionDelegates
    {
        public delegate void DataRateUpdateDelegate(Models.Teams.TeamsDataRateUpdate dataRateUpdate);

        public delegate void ErrorMessageDelegate(string message);

        public delegate void HybridDeviceUpdatedDeleagte(HybridDeviceConfig deviceInfo);

        public delegate void PbxAccountUpdateDelegate(AccountInfo accountInfo);
    }
}
