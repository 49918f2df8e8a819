/*
 * Plain data classes hold the stored configuration tree: a root wraps one config, which carries an
 * optional WebRTC section and lists of device, zone, database and email sender entries. The zone,
 * database, email sender and email template entries carry a HybridDeviceId that points at a device
 * entry's Id, and most of them also carry a Studio number. Zones nest studios, and studios nest
 * caller lines. A static table maps each device type number to a name, a studio count and a line
 * count. Lists start empty, so a newly built object has no null collections.
 */
using System.Security.Cryptography;

namespace WebRtcInvitationModule.Models
{
  public class McsConfigRoot
  {
    /// <summary>
    /// Initialized, so a new root always has a config object to read without a null check.
    /// </summary>
    public McsConfig Config { get; set; } = new McsConfig();
  }

  /// <summary>
  /// Root of the stored configuration; most per-studio entries are keyed by HybridDeviceId plus
  /// Studio number.
  /// </summary>
  public class McsConfig
  {
    /// <summary>
    /// Nullable, unlike the lists below, so a config without a WebRTC section leaves it null and
    /// readers must check it.
    /// </summary>
    public CS_WebRtcSection? WebRtc { get; set; }
    public List<CS_HybridDeviceSettings> HybridDevices { get; set; } = new List<CS_HybridDeviceSettings>();
    public List<CS_HybridZoneConfiguration> HybridZoneConfigurations { get; set; } = new List<CS_HybridZoneConfiguration>();
    public List<CS_HybridDatabaseConnection> HybridDatabaseConnections { get; set; } = new List<CS_HybridDatabaseConnection>();
    public List<CS_EmailSenderConfig> EmailSenderConfigs { get; set; } = new List<CS_EmailSenderConfig>();
  }

  public class CS_WebRtcSection
  {
    public CS_WebRtcSettings? Settings { get; set; }
    public List<CS_WebRtcEmailTemplate> EmailTemplates
    { get; set; } = new List<CS_WebRtcEmailTemplate>();
  }

  public class CS_WebRtcSettings
  {
    public string BaseUrl { get; set; } = string.Empty;
  }

  public class CS_WebRtcEmailTemplate
  {
    public string HybridDeviceId { get; set; } = string.Empty;
    /// <summary>
    /// Together with HybridDeviceId, this selects the template for one studio of one device;
    /// nothing here stops two entries from having the same pair.
    /// </summary>
    public int Studio { get; set; }
    public string? SubjectTemplate { get; set; }
    public string? BodyTemplate { get; set; }
  }

  public class CS_EmailSenderConfig
  {
    public string HybridDeviceId { get; set; } = string.Empty;
    public int Studio { get; set; }
    public string? EmailDisplayName { get; set; }
    public string? EmailAddress { get; set; }
    /// <summary>
    /// The Enc suffix marks the stored form of the password, which needs converting before use as
    /// EmailSenderConfig.SenderPassword.
    /// </summary>
    public string? EmailPasswordEnc { get; set; }
    public string? SmtpServer { get; set; }
    public int SmtpServerPort { get; set; }
    public bool UseSslTlsEncryption { get; set; }
    /// <summary>
    /// Authentication defaults to on here, while EmailSenderConfig defaults it to off.
    /// </summary>
    public bool UseAuthentication { get; set; } = true;
    public bool CheckCertificateRevocation { get; set; } = true;
    public string? GraphApiClientId { get; set; }
    public string? GraphApiTenantId { get; set; }
    public string? GraphApiAppSecret { get; set; }
    public int SendMethod { get; set; }
    public DateTime? ExpirationDate { get; set; }
  }

  public class CS_HybridDeviceSettings
  {
    /// <summary>
    /// This is the value that the HybridDeviceId fields of the other entries refer to.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    /// <summary>
    /// ByType uses the same kind of number as its key; type 2 there gives 2 studios and 6 lines.
    /// </summary>
    public int DeviceType { get; set; }
    public string? InvitationToolLicenseEnc { get; set; }
  }

  public class CS_HybridZoneConfiguration
  {
    public string HybridDeviceId { get; set; } = string.Empty;
    public int ZoneId { get; set; }
    public string ZoneName { get; set; } = string.Empty;
    public List<CS_HybridStudioConfiguration> Studios { get; set; } = new List<CS_HybridStudioConfiguration>();
    /// <summary>
    /// Caller lines in the zone that belong to no studio.
    /// </summary>
    public List<CS_HybridCallerLine> UnassignedCallerLines { get; set; } = new List<CS_HybridCallerLine>();
  }

  public class CS_HybridStudioConfiguration
  {
    /// <summary>
    /// Same kind of number as the Studio field of the per-studio entries.
    /// </summary>
    public int Studio { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<CS_HybridCallerLine> CallerLines { get; set; } = new List<CS_HybridCallerLine>();
  }

  public class CS_HybridCallerLine
  {
    /// <summary>
    /// Each line also has four channel flags, and all of them start as false.
    /// </summary>
    public int Line { get; set; }
    public string Label { get; set; } = string.Empty;
    public bool Teams { get; set; }
    public bool WebRtc { get; set; }
    public bool WhatsApp { get; set; }
    public bool Video { get; set; }
  }

  public class CS_HybridDatabaseConnection
  {
    public string HybridDeviceId { get; set; } = string.Empty;
    public int Studio { get; set; }
    public string SqlServer { get; set; } = string.Empty;
    public string SqlDatabase { get; set; } = string.Empty;
    public string SqlUser { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the email password, this one is non-nullable and starts as an empty string.
    /// </summary>
    public string SqlPasswordEnc { get; set; } = string.Empty;
  }

  /// <summary>
  /// Each value is a tuple; type 8, for example, yields StudioCount 24 and LineCount 96. A number
  /// not in the table, such as 9, makes the indexer throw KeyNotFoundException, while TryGetValue
  /// returns false.
  /// </summary>
  public static class HybridDeviceTypes
  {
    /// <summary>
    /// Keyed by DeviceType; names repeat across keys, so a type is identified only by its number,
    /// not by its name.
    /// </summary>
    public static readonly Dictionary<int, (string Name, int StudioCount, int LineCount)> ByType = new()
    {
      { 0, ("MAGIC TH1 Go", 1, 1) },
      { 1, ("MAGIC TH2 Plus", 1, 2) },
      { 2, ("MAGIC TH6", 2, 6) },
      { 3, ("MAGIC THipPro Lite", 2, 4) },
      { 4, ("MAGIC THipPro Lite", 2, 8) },
      { 5, ("MAGIC THipPro", 6, 8) },
      { 6, ("MAGIC THipPro", 6, 16) },
      { 7, ("MAGIC Server Basic", 2, 8) },
      { 8, ("MAGIC Server Professional", 24, 96) }
    };
  }

}
