/*
 * PBX endpoint given as an IP string and an integer port.
 */
namespace BravoTo.Module.Configuration.Models
{
    public class CS_Pbx
    {
        public string Ip { get; set; }
        public int Port { get; set; }
    }
}
