/*
 * Pairs the chosen IP and port with a list of available IPs, without checking that the chosen IP
 * is in that list.
 */
using System.Collections.Generic;

namespace BravoTo.WebHost.Models.ApiModels
{
    public class PbxSettingsModel
    {
        public List<string> AvailableIps { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
    }
}
