using System;

namespace BravoTo.WebHost.Attributes
{
    /// <summary>
    /// Specifies the compatible PBX version of the compilation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class PbxVersionAttribute : Attribute
    {
        /// <summary>
        /// Compatible PBX version
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Initializes a new instance of the PbxVersionAttribute class with the specified version.
        /// </summary>
        public PbxVersionAttribute(string version)
        {
            // Stored as given with no format check, so readers must cope with any string,
            // including null.
            Version = version;
        }
    }

    /// <summary>
    /// Specifies the compatible VideoHub version of the compilation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class VideoHubVersionAttribute : Attribute
    {
        /// <summary>
        /// Compatible VideoHub version
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Initializes a new instance of the VideoHubVersionAttribute class with the specified version.
        /// </summary>
        public VideoHubVersionAttribute(string version)
        {
            // Stored as given with no format check, so any string, including null, is accepted.
            Version = version;
        }
    }

    /// <summary>
    /// Specifies the version of the WebApi of the compilation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class WebApiVersionAttribute : Attribute
    {
        /// <summary>
        /// WebApi version
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Initializes a new instance of the WebApiVersionAttribute class with the specified version.
        /// </summary>
        public WebApiVersionAttribute(string version)
        {
            // Stored as given with no format check, so any string, including null, is accepted.
            Version = version;
        }
    }

}
