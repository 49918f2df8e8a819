/*
 * Result codes for updating the Teams bot: zero is success, negatives are failures.
 */
using System;


namespace BravoTo.Module.Core.Models
{
    [Serializable]
    public enum UpdateMsTeamsBotErrorCode
    {
        NO_ERROR = 0,
        EMPTY_SETTINGS = -1,
        INVALID_DEVICE_SETTINGS = -2,
        APP_ID_ALREADY_USED = -3
    }
}
