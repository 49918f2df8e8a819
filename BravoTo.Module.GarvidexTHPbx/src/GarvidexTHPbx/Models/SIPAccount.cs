/*
 * Minimal ISIPAccount implementation; Pbx fills only the user name and the derived password to
 * check REGISTER digest authentication.
 */
namespace BravoTo.Module.GarvidexTHPbx.Models
{
    using SIPSorcery.SIP.App;
    using System;

    public class SIPAccount : ISIPAccount
    {
        public String ID { get; set; }
        public String SIPUsername { get; set; }
        public String SIPPassword { get; set; }
        public String HA1Digest { get; set; }
        public String SIPDomain { get; set; }
        public bool IsDisabled { get; set; }
    }
}
