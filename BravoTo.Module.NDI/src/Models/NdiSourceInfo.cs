namespace BravoTo.Module.Ndi.Models
{
    /// <summary>
    /// NDI Source properties.
    /// </summary>
    public class NdiSourceInfo
    {
        /// <summary>
        /// Name of source.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// IP adress of source.
        /// e.g 192.168.6.92
        /// </summary>
        public string Url { get; set; }
    }
}
