/*
 * Turns the tool's saved JSON into a ready-to-send invitation email, or returns null so the caller
 * uses its own template. TryBuild reads and parses the file, picks a template through
 * ResolveDefaultTemplate, then builds two placeholder dictionaries from the same invitation
 * values: a raw one for the plain-text subject and an HTML-encoded one for the body. The body is
 * the template with token pills stripped, placeholders filled and a trailing editor break removed,
 * followed by the signature block and, when enabled, a calendar button. The optional logo bytes
 * and .ics bytes travel alongside the body in the Email result, and all state is per call apart
 * from the compiled regexes and the label table.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Serilog;

namespace BravoTo.WebHost.Services
{
    /// <summary>
    /// Builds the one-to-one participant invitation email from the WebRTC Invitation Manager tool's saved
    /// data when it contains a sendable default email template. The tool's template variables, signatures
    /// and default resolution are honored. Anything missing (file absent, parse error, no default template)
    /// yields null and the caller falls back to the MCS email template.
    /// </summary>
    public static class InvitationManagerEmailBuilder
    {
        /// <summary>
        /// Matches {{ name }} with optional inner whitespace; group 1 is the word-character
        /// variable name that Fill looks up in the context dictionary.
        /// </summary>
        private static readonly Regex MustachePlaceholder = new Regex(@"\{\{\s*(\w+)\s*\}\}", RegexOptions.Compiled);
        // Trailing editor line breaks (a cleared editor reports a single <br>)
        private static readonly Regex TrailingEditorBr = new Regex(@"(<br\s*/?>)\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        // "Locked" template tokens are stored as <span data-token="name" ...>display text</span>; the email
        // text carries only the token text, never the editor markup.
        private static readonly Regex TokenPill = new Regex(@"<span[^>]*data-token=""([^""]*)""[^>]*>.*?</span>(?:&nbsp;)?", RegexOptions.Compiled | RegexOptions.Singleline);
        // Link-button label per language (fallback DE)
        private static readonly Dictionary<string, string> LinkButtonLabels = new Dictionary<string, string>
        {
            ["de"] = "Teilnehmen",
            ["en"] = "Join",
            ["es"] = "Unirse",
            ["fr"] = "Participer",
            ["it"] = "Partecipa"
        };

        /// <summary>
        /// Values for the email-template placeholders. StartUtc/ExpirationUtc may be null.
        /// </summary>
        public class InvitationData
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Label { get; set; }
            public string Description { get; set; }
            public string Link { get; set; }
            public string IcsLink { get; set; }
            public string DeviceName { get; set; }
            public string StudioName { get; set; }
            /// <summary>
            /// Both dates are treated as UTC when their Kind is Unspecified; Local values are
            /// converted with ToUniversalTime, in BuildContext and in ToUtc alike.
            /// </summary>
            public DateTime? StartUtc { get; set; }
            public DateTime? ExpirationUtc { get; set; }
        }

        /// <summary>A fully built email: subject, rendered HTML body, the QR code as a CID part, optional embedded signature logo, and an optional .ics attachment (per the template's icsEnabled).</summary>
        public class Email
        {
            public string Subject { get; set; }
            public string BodyHtml { get; set; }
            /// <summary>
            /// Content-ID the caller must attach the QR image under; the {{qrcode}} placeholder
            /// references it as a cid: URL.
            /// </summary>
            public string QrContentId { get; set; }
            /// <summary>
            /// Null when there is no signature, no logo, a web-address logo, or a failed load;
            /// SigLogoContentId is null in exactly those cases.
            /// </summary>
            public byte[] SigLogoBytes { get; set; }
            public string SigLogoContentId { get; set; }
            /// <summary>
            /// Stays image/png unless a data: URL or a file extension names another type.
            /// </summary>
            public string SigLogoContentType { get; set; }
            /// <summary>Calendar invitation (.ics), or null when disabled.</summary>
            public byte[] IcsBytes { get; set; }
        }

        /// <summary>
        /// Returns null for a missing path, a read or parse failure, or no resolvable template,
        /// logging a warning in each case; hybridDeviceId and studio only select the template.
        /// </summary>
        public static Email TryBuild(string dataFilePath, string hybridDeviceId, int studio, InvitationData data, ILogger logger)
        {
            if (string.IsNullOrEmpty(dataFilePath) || !File.Exists(dataFilePath))
            {
                logger.Warning("WebRTC Invitation Manager data file {DataFilePath} not found (setting WebRtcInvitationManager:DataFilePath); using the MCS email template.", dataFilePath);
                return null;
            }
            JObject root;
            try
            {
                // Only I/O, access and JSON exceptions are caught here; any other exception
                // propagates to the caller.
                root = JObject.Parse(File.ReadAllText(dataFilePath));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is Newtonsoft.Json.JsonException)
            {
                logger.Warning(e, "Failed to read WebRTC Invitation Manager data file {DataFilePath}; using the MCS email template.", dataFilePath);
                return null;
            }
            // Missing or non-array values act as empty; with no templates the resolver returns
            // null, and with no signatures only the device-default match becomes impossible.
            var templates = root["SavedEmailTemplates"] as JArray ?? new JArray();
            var signatures = root["Signatures"] as JArray ?? new JArray();
            var template = ResolveDefaultTemplate(templates, signatures, hybridDeviceId, studio);
            if (template == null)
            {
                logger.Warning("WebRTC Invitation Manager has no default email template for studio {Studio}; using the MCS email template.", studio);
                return null;
            }

            // Rendering language: the template's fallback language, else its language, else English.
            var lang = Str(template, "fallbackLang") ?? Str(template, "lang") ?? "en";
            // A fresh random Content-ID per email: "qr", 32 hex digits from the GUID, then the
            // @webrtc-invite suffix.
            var qrContentId = "qr" + Guid.NewGuid().ToString("N") + "@webrtc-invite";
            // The raw context fills the subject, a plain header; the encoded one fills the HTML
            // body so characters such as < or & in names render as text. The link and qrcode
            // entries are HTML in both.
            var context = BuildContext(data, lang, qrContentId);
            var bodyContext = BuildContext(HtmlEncoded(data), lang, qrContentId);

            // Signature logo: a local file is embedded via CID; an http(s) logo is referenced as-is.
            string wwwrootPath = Path.Combine(Path.GetDirectoryName(dataFilePath) ?? string.Empty, "wwwroot");
            // Used only if logo bytes end up loaded; otherwise the Email carries a null id.
            var sigLogoContentId = "sig" + Guid.NewGuid().ToString("N") + "@webrtc-invite";
            var signature = ResolveSignature(template, signatures);
            byte[] sigLogoBytes = null;
            string sigLogoContentType = "image/png";
            if (signature != null)
            {
                LoadLogo(signature.LogoUrl, wwwrootPath, logger, out sigLogoBytes, out sigLogoContentType);
            }

            // .ics calendar invitation (per the template's icsEnabled, default on), linked behind a button after the signature.
            var icsToken = template["icsEnabled"];
            // Only an explicit JSON false disables the calendar; a missing key, a string or any
            // other token type counts as on.
            bool icsEnabled = icsToken == null || icsToken.Type != JTokenType.Boolean || icsToken.Value<bool>();
            var icsButtonLabel = Str(template, "icsButtonLabel");
            var bodyTemplate = Str(template, "body") ?? string.Empty;
            // Pills are stripped before Fill so any placeholder syntax in a pill's data-token text
            // is filled too. The trailing <br> is trimmed after filling, so it only matches at the
            // very end of the template text, before the signature and button are appended. IcsLink
            // is encoded here because this call uses the raw data.
            var bodyHtml = TrailingEditorBr.Replace(Fill(StripTokenPills(bodyTemplate), bodyContext), string.Empty)
                + BuildSignatureHtml(signature, sigLogoBytes != null ? "cid:" + sigLogoContentId : null)
                + (icsEnabled && !string.IsNullOrEmpty(data.IcsLink)
                    ? BuildIcsButtonHtml(WebUtility.HtmlEncode(data.IcsLink), string.IsNullOrWhiteSpace(icsButtonLabel) ? "Add to calendar" : icsButtonLabel)
                    : null);
            // Per the editor's paragraph RTL toggle
            if (bodyTemplate.Contains(@"data-dir-auto=""1"""))
            {
                // The RTL wrapper covers the body, the signature and the button together.
                bodyHtml = @"<div dir=""rtl"" style=""direction:rtl;text-align:right"">" + bodyHtml + "</div>";
            }
            // IcsBytes is built whenever the template allows it, even when IcsLink is empty and no
            // button was added.
            return new Email
            {
                Subject = Fill(Str(template, "subject") ?? string.Empty, context),
                BodyHtml = bodyHtml,
                QrContentId = qrContentId,
                SigLogoBytes = sigLogoBytes,
                SigLogoContentId = sigLogoBytes != null ? sigLogoContentId : null,
                SigLogoContentType = sigLogoContentType,
                IcsBytes = icsEnabled ? BuildIcsBytes(data) : null
            };
        }

        /// <summary>Default template of the studio's device, else the first non-hidden English fallback template, else any non-hidden fallback, else any fallback template.</summary>
        private static JObject ResolveDefaultTemplate(JArray templates, JArray signatures, string hybridDeviceId, int studio)
        {
            // "{device id}_st{studio}", the consumer studio key
            string studioKey = hybridDeviceId + "_st" + studio;
            // In the first pass, a non-fallback, non-hidden isDefault template wins only if its
            // signature exists and belongs to this device and studio key. For example, device
            // "abc" and studio 2 need deviceId "abc" and studioId "abc_st2". Array order decides
            // between several matches.
            foreach (var t in templates.OfType<JObject>())
            {
                // Fallback templates are never the device default
                if (Bool(t, "isFallback")) { continue; }
                if (Bool(t, "isDefault") && !Bool(t, "hidden"))
                {
                    var sigId = Str(t, "signatureId");
                    var sig = sigId == null ? null : signatures.OfType<JObject>().FirstOrDefault(s => Str(s, "id") == sigId);
                    if (sig != null && Str(sig, "deviceId") == hybridDeviceId && Str(sig, "studioId") == studioKey)
                    {
                        return t;
                    }
                }
            }
            // The second pass covers only fallback templates and keeps the first match per tier:
            // English and visible, visible, any. For example, [hidden en, visible fr] yields fr,
            // because the hidden en template only fills anyTemplate.
            JObject fallbackEn = null, fallbackAny = null, anyTemplate = null;
            foreach (var t in templates.OfType<JObject>().Where(t => Bool(t, "isFallback")))
            {
                anyTemplate = anyTemplate ?? t;
                if (Bool(t, "hidden")) { continue; }
                fallbackAny = fallbackAny ?? t;
                if (fallbackEn == null && Str(t, "fallbackLang") == "en") { fallbackEn = t; }
            }
            // Null when there is neither a matching device default nor any fallback template.
            return fallbackEn ?? fallbackAny ?? anyTemplate;
        }

        /// <summary>The context variables a template's placeholders can use. Timestamps are shown in the sending host's local timezone.</summary>
        private static Dictionary<string, string> BuildContext(InvitationData data, string lang, string qrContentId)
        {
            // Uses the server's local zone, not the recipient's, for the dates and both timezone
            // entries.
            var hostZone = TimeZoneInfo.Local;
            string FormatLocal(DateTime? utc)
            {
                if (!utc.HasValue) { return string.Empty; }
                // Unspecified values are taken as UTC, not as local time.
                var asUtc = utc.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc) : utc.Value.ToUniversalTime();
                // Fixed day.month.year 24-hour pattern with the invariant culture, independent of
                // the chosen language.
                return TimeZoneInfo.ConvertTimeFromUtc(asUtc, hostZone).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            }
            // The offset is taken for the current instant, so {{gmt}} reflects today's
            // daylight-saving state even when the validity dates fall in another season.
            var offset = hostZone.GetUtcOffset(DateTime.UtcNow);
            var magnitude = offset.Duration();
            // Whole hours, plus minutes only when non-zero: +5:30 gives GMT+5:30, -3:00 gives
            // GMT-3, and zero gives GMT+0.
            var gmt = "GMT" + (offset >= TimeSpan.Zero ? "+" : "-") + magnitude.Hours + (magnitude.Minutes > 0 ? ":" + magnitude.Minutes.ToString("00") : string.Empty);
            // Unknown language codes get the German label; the lookup is case-sensitive, so "EN"
            // also falls back.
            if (!LinkButtonLabels.TryGetValue(lang, out var linkLabel)) { linkLabel = LinkButtonLabels["de"]; }
            // The link and qrcode entries embed this value in href attributes; in the body context
            // it arrives HTML-encoded.
            var link = data.Link ?? string.Empty;
            return new Dictionary<string, string>
            {
                ["name"] = data.Name ?? string.Empty,
                ["label"] = data.Label ?? string.Empty,
                ["description"] = data.Description ?? string.Empty,
                ["device"] = data.DeviceName ?? string.Empty,
                ["studio"] = data.StudioName ?? string.Empty,
                ["link"] = "<a href=\"" + link + "\" target=\"_blank\" style=\"display:inline-block;padding:1px 10px;border-radius:4px;background:#E3000B;color:#fff;text-decoration:none;font-weight:600;font-size:11.5px;line-height:1.4\">" + linkLabel + "</a>",
                ["validFrom"] = FormatLocal(data.StartUtc),
                ["validTo"] = FormatLocal(data.ExpirationUtc),
                ["timezone"] = hostZone.StandardName,
                // GMT{offset} for the host's current offset
                ["gmt"] = gmt,
                ["qrcode"] = "<a href=\"" + link + "\" target=\"_blank\" style=\"display:inline-block;text-decoration:none\"><img src=\"cid:" + qrContentId + "\" alt=\"QR\" style=\"display:block;margin-top:6px;width:90px;height:90px;border:0\"></a>"
            };
        }

        /// <summary>A copy of the invitation values with the text fields HTML-encoded for the email body.</summary>
        private static InvitationData HtmlEncoded(InvitationData data) => new InvitationData
        {
            Id = data.Id,
            Name = WebUtility.HtmlEncode(data.Name),
            Label = WebUtility.HtmlEncode(data.Label),
            Description = WebUtility.HtmlEncode(data.Description),
            Link = WebUtility.HtmlEncode(data.Link),
            IcsLink = WebUtility.HtmlEncode(data.IcsLink),
            DeviceName = WebUtility.HtmlEncode(data.DeviceName),
            StudioName = WebUtility.HtmlEncode(data.StudioName),
            StartUtc = data.StartUtc,
            ExpirationUtc = data.ExpirationUtc
        };

        /// <summary>
        /// Normalized signature settings, taken either from a saved signature or from the
        /// template's inline sig-prefixed keys.
        /// </summary>
        private class SignatureData
        {
            public string Name { get; set; }
            public string Contact { get; set; }
            public string LogoUrl { get; set; }
            public int LogoHeight { get; set; }
            public int TextSize { get; set; }
            public bool Divider { get; set; }
        }

        /// <summary>
        /// hideSignature overrides everything, a referenced saved signature takes precedence over
        /// inline fields, and inline fields are used only when sigEnabled is true.
        /// </summary>
        private static SignatureData ResolveSignature(JObject template, JArray signatures)
        {
            if (Bool(template, "hideSignature")) { return null; }
            var sigId = Str(template, "signatureId");
            var saved = string.IsNullOrEmpty(sigId)
                ? null
                : signatures.OfType<JObject>().FirstOrDefault(s => Str(s, "id") == sigId);
            if (saved == null && !Bool(template, "sigEnabled")) { return null; }
            JObject source = saved ?? template;
            string prefix = saved != null ? "" : "sig"; // saved-signature keys have no prefix; inline keys are sig{Pascal}
            // Maps a base key to the source's naming, so logoUrl stays logoUrl for a saved
            // signature and becomes sigLogoUrl inline.
            string K(string name) => prefix.Length == 0 ? name : prefix + char.ToUpperInvariant(name[0]) + name.Substring(1);
            var divider = source[K("divider")];
            // Int treats missing, non-numeric, zero and negative values as absent, so those fall
            // back to a 28px logo and 13px text; the divider is off only for an explicit false.
            return new SignatureData
            {
                Name = Str(source, K("name")),
                Contact = Str(source, K("contact")),
                LogoUrl = Str(source, K("logoUrl")),
                LogoHeight = Int(source, K("logoHeight")) ?? 28,
                TextSize = Int(source, K("textSize")) ?? 13,
                Divider = divider == null || divider.Type != JTokenType.Boolean || divider.Value<bool>()
            };
        }

        /// <summary>Loads the signature logo: a data: URL (inline-editor logos) is embedded as a CID part, an http(s) URL is referenced as-is, anything else is a local file relative to the tool's web root.</summary>
        private static void LoadLogo(string logoUrl, string toolWebRoot, ILogger logger, out byte[] bytes, out string contentType)
        {
            // With these defaults, empty URLs and web addresses yield no bytes; BuildSignatureHtml
            // then links web addresses directly.
            bytes = null;
            contentType = "image/png";
            if (string.IsNullOrEmpty(logoUrl) || IsWebAddress(logoUrl)) { return; }
            try
            {
                if (logoUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    int comma = logoUrl.IndexOf(',');
                    if (comma < 0) { return; }
                    // The media type is the text between "data:" and the first ";" or the comma,
                    // so "data:image/jpeg;base64,..." gives image/jpeg. The part after the comma
                    // is decoded as base64, and invalid input raises FormatException, which is
                    // caught below.
                    string mime = logoUrl.Substring(5, comma - 5).Split(';')[0];
                    bytes = Convert.FromBase64String(logoUrl.Substring(comma + 1));
                    contentType = string.IsNullOrEmpty(mime) ? "image/png" : mime;
                    return;
                }
                // Forward slashes in the stored URL become the platform separator before combining
                // with the web root; a missing file simply leaves no logo.
                string path = Path.Combine(toolWebRoot, logoUrl.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path)) { return; }
                bytes = File.ReadAllBytes(path);
                // The content type comes from the extension alone; png and any unknown extension
                // map to image/png.
                switch (Path.GetExtension(path).TrimStart('.').ToLowerInvariant())
                {
                    case "jpg": case "jpeg": contentType = "image/jpeg"; break;
                    case "gif": contentType = "image/gif"; break;
                    case "svg": contentType = "image/svg+xml"; break;
                    case "webp": contentType = "image/webp"; break;
                    default: contentType = "image/png"; break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                // Any failure drops the logo but keeps the signature text, and the email is still
                // built.
                logger.Warning(e, "Failed to load signature logo {LogoUrl}; sending the signature without it.", logoUrl);
                bytes = null;
            }
        }

        private static bool IsWebAddress(string url) =>
            url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        /// <summary>Email-safe signature: own line, divider, optional logo + text. An embedded logo's src is the CID URL; an http(s) logo is referenced directly.</summary>
        private static string BuildSignatureHtml(SignatureData signature, string logoSrc)
        {
            if (signature == null) { return string.Empty; }
            // An explicit CID source wins; otherwise only an http(s) logo is used directly, so a
            // local or data: logo that failed to load produces no image cell.
            string resolvedLogoSrc = logoSrc ?? (!string.IsNullOrEmpty(signature.LogoUrl) && IsWebAddress(signature.LogoUrl) ? signature.LogoUrl : null);
            string borderCss = signature.Divider ? "border-top:1px solid #ddd;padding-top:12px" : "padding-top:12px";
            // The contact text is half a pixel smaller, so 13 gives 12.5; the invariant culture
            // keeps the dot as the decimal separator in CSS.
            string contactSize = (signature.TextSize - 0.5).ToString(CultureInfo.InvariantCulture);
            string name = !string.IsNullOrEmpty(signature.Name) ? $"<div style=\"font-weight:700;font-size:{signature.TextSize}px\">{signature.Name}</div>" : string.Empty;
            string contact = !string.IsNullOrEmpty(signature.Contact) ? $"<div style=\"color:#666;font-size:{contactSize}px\">{signature.Contact}</div>" : string.Empty;
            string logoCell = resolvedLogoSrc != null ? $"<td style=\"vertical-align:middle;padding-right:14px\"><img src=\"{resolvedLogoSrc}\" alt=\"Logo\" style=\"height:{signature.LogoHeight}px;display:block\"></td>" : string.Empty;
            // With a logo, the text cell gets a left border that separates it from the image.
            string textCell = resolvedLogoSrc != null ? "vertical-align:middle;border-left:1px solid #ddd;padding-left:14px" : "vertical-align:middle";
            // The ltr wrapper keeps the signature left-aligned even inside an RTL body wrapper.
            return $"<div dir=\"ltr\" style=\"direction:ltr;text-align:left\"><table style=\"margin-top:24px;{borderCss}\"><tr>{logoCell}<td style=\"{textCell}\">{name}{contact}</td></tr></table></div>";
        }

        /// <summary>Button linking the .ics calendar invitation.</summary>
        private static string BuildIcsButtonHtml(string icsLink, string label) =>
            "<div style=\"margin-top:28px;margin-bottom:20px\"><a href=\"" + icsLink + "\" target=\"_blank\" style=\"display:inline-block;padding:7px 12px;border-radius:6px;background:#F0F1F3;color:#3A3F47;border:1px solid #D8DBE0;text-decoration:none;font-weight:600;font-size:12px\">" + label + "</a></div>";

        /// <summary>The .ics calendar invitation (RFC 5545, CRLF lines): the invitation's validity when it has one, else one hour from now; the label (else the name) as SUMMARY and an empty LOCATION.</summary>
        internal static byte[] BuildIcsBytes(InvitationData data)
        {
            // A missing start means the event begins now; a missing end means one hour after
            // start, including when start itself came from now.
            var start = ToUtc(data.StartUtc) ?? DateTime.UtcNow;
            var end = ToUtc(data.ExpirationUtc) ?? start.AddHours(1);
            // Label, else Name, else a fixed title; an empty but non-null Name is kept as an empty
            // summary.
            var summary = string.IsNullOrEmpty(data.Label) ? (data.Name ?? "WebRTC Invitation") : data.Label;
            // Reusing the invitation Id keeps the UID stable across resends; without an Id, each
            // build gets a new UID.
            var uid = (data.Id ?? Guid.NewGuid().ToString()) + "@calendar.example";
            // Lines are joined with CRLF, and no separator follows END:VCALENDAR.
            var ics = string.Join("\r\n",
                "BEGIN:VCALENDAR",
                "VERSION:2.0",
                "PRODID:-//GARVIDEX//WebRTC Invitation//DE",
                "CALSCALE:GREGORIAN",
                "METHOD:PUBLISH",
                "BEGIN:VEVENT",
                "UID:" + uid,
                "DTSTAMP:" + FmtUtc(DateTime.UtcNow),
                "DTSTART:" + FmtUtc(start),
                "DTEND:" + FmtUtc(end),
                "SUMMARY:" + IcsEscape(summary),
                "LOCATION:",
                "DESCRIPTION:" + IcsEscape(data.Description),
                "END:VEVENT",
                "END:VCALENDAR");
            // UTF-8 without a byte-order mark.
            return Encoding.UTF8.GetBytes(ics);
        }

        /// <summary>
        /// Basic UTC form, so 14:05:09 UTC appears as ...T140509Z; the value must already be UTC,
        /// because no conversion happens here.
        /// </summary>
        private static string FmtUtc(DateTime value) => value.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture) + "Z";

        /// <summary>
        /// The backslash is escaped first so the backslashes added for ";", "," and newline are not
        /// doubled; CR characters pass through unchanged.
        /// </summary>
        private static string IcsEscape(string s) => (s ?? string.Empty).Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\n", "\\n");

        private static DateTime? ToUtc(DateTime? value)
        {
            if (!value.HasValue) { return null; }
            // Same UTC rule as FormatLocal in BuildContext.
            return value.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value.Value.ToUniversalTime();
        }

        private static string Fill(string template, Dictionary<string, string> ctx)
        {
            // Unknown placeholder names stay verbatim, so {{foo}} remains in the output.
            // Replacement is a single pass, so values containing {{...}} are not expanded again.
            return MustachePlaceholder.Replace(template, m => ctx.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
        }

        /// <summary>Replaces "locked" template tokens (stored by the editor as span pills) with their data-token text. Runs until stable, so a nested token cannot reassemble via concatenation.</summary>
        private static string StripTokenPills(string html)
        {
            var result = html ?? string.Empty;
            string before;
            do
            {
                before = result;
                // Each pill becomes its data-token text plus a space, and an &nbsp; directly after
                // it is consumed along with it.
                result = TokenPill.Replace(result, m => m.Groups[1].Value + " ");
            }
            while (result != before);
            return result;
        }

        private static bool Bool(JObject obj, string property)
        {
            var token = obj[property];
            // Only a real JSON boolean true counts; the string "true" or the number 1 both read as
            // false.
            return token != null && token.Type == JTokenType.Boolean && token.Value<bool>();
        }

        private static string Str(JObject obj, string property)
        {
            var token = obj[property];
            // Non-string tokens such as numbers read as null rather than being converted.
            return token == null || token.Type != JTokenType.String ? null : token.Value<string>();
        }

        private static int? Int(JObject obj, string property)
        {
            var token = obj[property];
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)) { return null; }
            int value = token.Value<int>();
            // Zero and negative values count as absent so callers apply their own defaults.
            return value > 0 ? value : (int?)null;
        }
    }
}
