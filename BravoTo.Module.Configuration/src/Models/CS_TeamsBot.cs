using System;

namespace BravoTo.Module.Configuration.Models
{
    /// <summary>
    /// One Teams bot registration of a studio; the app secret is stored in encrypted form, as the
    /// Enc suffix marks.
    /// </summary>
    public class CS_TeamsBot
    {
        public string HybridDeviceId { get; set; }
        public int Studio { get; set; }
        public Guid RegistrationId { get; set; }
        public string Name { get; set; }
        public string AppId { get; set; }
        public string TenantId { get; set; }
        public string AppSecretEnc { get; set; }
        public string TeamsUserMail { get; set; }
    }
}
