/*
 * Serializable list of hybrid device models, numbered implicitly from zero, so reordering members
 * changes their stored values.
 */
using System;

namespace BravoTo.Module.Core.Models
{
    [Serializable]
    public enum HybridDeviceType
    {
        MAGIC_TH1_GO,
        MAGIC_TH2_PLUS,
        MAGIC_TH6,
        MAGIC_THIPPRO_LITE_4,
        MAGIC_THIPPRO_LITE_8,
        MAGIC_THIPPRO_8,
        MAGIC_THIPPRO_16,
        MAGIC_SERVER_BASIC,
        MAGIC_SERVER_PROFESSIONAL,
    }
}
