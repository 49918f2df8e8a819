/*
 * Quality ratings from best to worst, with zero meaning no information.
 */
namespace BravoTo.Module.Core.Services.RemoteQuality
{
    public enum RemoteQualityRating : byte
    {
        NoInfo = 0,
        Perfect = 1,
        Acceptable = 2,
        Bad = 3
    }
}
