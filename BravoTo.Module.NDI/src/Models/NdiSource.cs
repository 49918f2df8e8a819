using NewTek;

namespace BravoTo.Module.Ndi.Models
{
    /// <summary>
    /// Pairs the decoded name and url with the native source struct, which is what the receiver
    /// connects with.
    /// </summary>
    internal class NdiSource
    {
        /// <summary>
        /// Name of source.
        /// </summary>
        public string Name
        {
            get; set;

        } = string.Empty;

        /// <summary>
        /// IP adress of source.
        /// e.g 192.168.6.92
        /// </summary>
        public string Url
        {
            get; set;
        } = string.Empty;

        /// <summary>
        /// Source struct.
        /// </summary>
        public NDIlib.source_t Source
        {
            get; set;
        }
    }
}
