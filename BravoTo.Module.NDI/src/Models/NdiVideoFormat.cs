using NewTek;

namespace BravoTo.Module.Ndi.Models
{
    /// <summary>
    /// The NDI formats a receiver hands out with the fastest color format, under the names callers compare
    /// NdiVideoBuffer.Format with.
    /// </summary>
    public static class NdiVideoFormat
    {
        public const NDIlib.FourCC_type_e UYVY = NDIlib.FourCC_type_e.FourCC_type_UYVY;

        public const NDIlib.FourCC_type_e UYVA = NDIlib.FourCC_type_e.FourCC_type_UYVA;
    }
}
