/*
 * Reports version strings read from attributes on the entry assembly. The file version is
 * reformatted so each part after the first is padded to three digits, while the PBX, video hub and
 * web API versions are returned exactly as stored.
 */
using System.Reflection;
using BravoTo.WebHost.Attributes;

namespace BravoTo.WebHost.Services
{
    public class AppVersionService : IAppVersionService
    {
        public string Version
        {
            get
            {
                var version = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version;

                var versionParts = version.Split('.');

                if (versionParts.Length > 2)
                {
                    int index = 0;

                    foreach (var part in versionParts)
                    {
                        if (index == 0)
                        {
                            version = part;
                        }
                        else
                        {
                            if (int.TryParse(part, out int number))
                            {
                                version += "." + number.ToString("D3");
                            }
                            else
                            {
                                version += "." + part;
                            }
                        }

                        index++;
                    }
                }

                return version;
            }
        }

        public string PbxVersion => Assembly.GetEntryAssembly()
            .GetCustomAttribute<PbxVersionAttribute>().Version;

        public string VideoHubVersion => Assembly.GetEntryAssembly()
            .GetCustomAttribute<VideoHubVersionAttribute>().Version;

        public string WebApiVersion => Assembly.GetEntryAssembly()
            .GetCustomAttribute<WebApiVersionAttribute>().Version;
    }
}
