/*
 * Combinable quality-problem bits in one byte; for example, PacketLossLowRate|HighJitter gives
 * 4+16=20.
 */
using System;


namespace BravoTo.Module.Core.Services.RemoteQuality
{
    [Flags]
    public enum RemoteQualityFlags : byte
    {
        None = 0,

        PacketLossLowRate = 1 << 2,
        PacketLossHighRate = 1 << 3,
        HighJitter = 1 << 4,
        StreamLost = 1 << 5
    }
}
