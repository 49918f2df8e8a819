// Stand-in for the SIP message classes of the SIPSorcery library (not served by NuGet): parses and
// writes the requests, responses and headers that 012 reads, including the studio headers.
// Written from the callers.
using System.Globalization;
using System.Net;
using System.Text;

namespace SIPSorcery.SIP
{
    /// <summary>
    /// Parses SIP datagrams into request and response objects and writes them back as text. Split
    /// cuts a message at its first blank line and joins folded continuation lines onto the header
    /// line above. SIPHeader.Parse then maps each line, by full or compact name, into a typed
    /// field. StudioList, NdiExtensionStudios, Studio and CalloutPath lines whose values parse get
    /// their own header objects, and any other line stays in UnknownHeaders. Writing runs the other
    /// way: SIPMessageBase.ToString first sets Content-Length to the body's UTF-8 byte count, then
    /// emits the first line, the headers and the body. Copy and GetResponse duplicate headers by
    /// writing them to text and parsing that text again.
    /// </summary>
    public enum SIPMethodsEnum { UNKNOWN, REGISTER, INVITE, ACK, CANCEL, BYE, OPTIONS }

    public enum SIPSchemesEnum { sip, sips }

    /// <summary>
    /// This stub knows only UDP, and SIPEndPoint.Protocol is fixed to it. SIPSorcery's enum also
    /// has tcp, tls, ws and wss.
    /// </summary>
    public enum SIPProtocolsEnum { udp }

    public enum SIPCallDirection { None, In, Out }

    public enum SIPValidationFieldsEnum { Unknown, Request, Response, URI, Headers }

    /// <summary>Path the studio asks an outgoing call to take (wire header "CalloutPath").</summary>
    public enum SIPCallOutPathEnum { Teams, Primary, WhatsApp }

    public enum SIPResponseStatusCodesEnum
    {
        None = 0,
        Trying = 100,
        Ringing = 180,
        Ok = 200,
        BadRequest = 400,
        Unauthorised = 401,
        Forbidden = 403,
        NotFound = 404,
        RequestTimeout = 408,
        IntervalTooBrief = 423,
        CallLegTransactionDoesNotExist = 481,
        BusyHere = 486,
        RequestTerminated = 487,
        NotAcceptableHere = 488,
        InternalServerError = 500,
        ServiceUnavailable = 503,
        BusyEverywhere = 600,
        Decline = 603
    }

    public class SIPEndPoint
    {
        public SIPProtocolsEnum Protocol { get; } = SIPProtocolsEnum.udp;
        public IPAddress Address { get; }
        public int Port { get; }

        public SIPEndPoint(IPEndPoint endPoint)
        {
            Address = endPoint.Address;
            Port = endPoint.Port;
        }

        public IPEndPoint GetIPEndPoint() => new IPEndPoint(Address, Port);

        public override string ToString() => $"{Protocol}:{Address}:{Port}";
    }

    public class SIPURI
    {
        public SIPSchemesEnum Scheme { get; set; } = SIPSchemesEnum.sip;
        public string User { get; set; }
        /// <summary>Host, with ":port" when the URI has one.</summary>
        public string Host { get; set; }
        public string ParamsAndHeaders { get; set; }

        public static SIPURI ParseSIPURIRelaxed(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                return null;
            }
            uri = uri.Trim();
            if (!uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) && !uri.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            {
                uri = "sip:" + uri;
            }
            return ParseSIPURI(uri);
        }

        public static SIPURI ParseSIPURI(string uri)
        {
            var result = new SIPURI();
            int colon = uri.IndexOf(':');
            if (colon < 0)
            {
                // A URI without a scheme throws FormatException in this stub, whereas SIPSorcery's
                // URI parser throws SIPValidationException with the URI validation field.
                throw new FormatException($"SIP URI without scheme: {uri}");
            }
            result.Scheme = uri.Substring(0, colon).Trim().ToLowerInvariant() == "sips" ? SIPSchemesEnum.sips : SIPSchemesEnum.sip;
            string rest = uri.Substring(colon + 1);
            int at = rest.LastIndexOf('@');
            if (at >= 0)
            {
                result.User = rest.Substring(0, at);
                rest = rest.Substring(at + 1);
            }
            int param = rest.IndexOfAny(new[] { ';', '?' });
            if (param >= 0)
            {
                result.ParamsAndHeaders = rest.Substring(param);
                rest = rest.Substring(0, param);
            }
            result.Host = rest;
            return result;
        }

        /// <summary>Endpoint of a host given as IP literal, with 5060 when the port is missing; else null.</summary>
        internal IPEndPoint ToIPEndPoint()
        {
            string host = Host ?? "";
            int port = 5060;
            int colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out int p))
            {
                port = p;
                host = host.Substring(0, colon);
            }
            return IPAddress.TryParse(host, out var address) ? new IPEndPoint(address, port) : null;
        }

        public override string ToString()
        {
            return Scheme + ":" + (User != null ? User + "@" : "") + Host + ParamsAndHeaders;
        }
    }

    /// <summary>A name-addr header value: optional display name, URI and parameters (tag, expires).</summary>
    public abstract class SIPUserField
    {
        public string Name { get; set; }
        internal SIPURI URI { get; set; }
        internal Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal void ParseNameAddr(string value)
        {
            value = value.Trim();
            string paramPart;
            int lt = value.IndexOf('<');
            if (lt >= 0)
            {
                int gt = value.IndexOf('>', lt);
                Name = value.Substring(0, lt).Trim().Trim('"');
                if (Name.Length == 0)
                {
                    Name = null;
                }
                URI = SIPURI.ParseSIPURIRelaxed(value.Substring(lt + 1, gt - lt - 1));
                paramPart = value.Substring(gt + 1);
            }
            else
            {
                int semi = value.IndexOf(';');
                URI = SIPURI.ParseSIPURIRelaxed(semi >= 0 ? value.Substring(0, semi) : value);
                paramPart = semi >= 0 ? value.Substring(semi) : "";
            }
            foreach (var p in paramPart.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = p.Split('=', 2);
                Parameters[kv[0].Trim()] = kv.Length > 1 ? kv[1].Trim() : "";
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(Name))
            {
                sb.Append('"').Append(Name).Append("\" ");
            }
            sb.Append('<').Append(URI).Append('>');
            foreach (var p in Parameters)
            {
                sb.Append(';').Append(p.Key);
                if (p.Value.Length > 0)
                {
                    sb.Append('=').Append(p.Value);
                }
            }
            return sb.ToString();
        }
    }

    public class SIPFromHeader : SIPUserField
    {
        public SIPURI FromURI { get => URI; set => URI = value; }

        public string FromTag
        {
            get => Parameters.TryGetValue("tag", out var tag) ? tag : null;
            set { if (value == null) Parameters.Remove("tag"); else Parameters["tag"] = value; }
        }

        public SIPFromHeader(string fromName, SIPURI fromURI, string fromTag)
        {
            Name = fromName;
            URI = fromURI;
            FromTag = fromTag;
        }

        internal SIPFromHeader() { }

        internal static SIPFromHeader Parse(string value)
        {
            var header = new SIPFromHeader();
            header.ParseNameAddr(value);
            return header;
        }
    }

    public class SIPToHeader : SIPUserField
    {
        public SIPURI ToURI { get => URI; set => URI = value; }

        public string ToTag
        {
            get => Parameters.TryGetValue("tag", out var tag) ? tag : null;
            set { if (value == null) Parameters.Remove("tag"); else Parameters["tag"] = value; }
        }

        internal SIPToHeader() { }

        internal static SIPToHeader Parse(string value)
        {
            var header = new SIPToHeader();
            header.ParseNameAddr(value);
            return header;
        }
    }

    public class SIPContactHeader : SIPUserField
    {
        public SIPURI ContactURI { get => URI; set => URI = value; }

        /// <summary>The "expires" parameter, -1 when absent.</summary>
        public long Expires
        {
            get => Parameters.TryGetValue("expires", out var e) && long.TryParse(e, out long v) ? v : -1;
            set { if (value < 0) Parameters.Remove("expires"); else Parameters["expires"] = value.ToString(); }
        }

        internal SIPContactHeader() { }

        internal static List<SIPContactHeader> ParseList(string value)
        {
            var list = new List<SIPContactHeader>();
            if (value.Trim() == "*")
            {
                return list;
            }
            foreach (var part in SplitOutsideBrackets(value))
            {
                var header = new SIPContactHeader();
                header.ParseNameAddr(part);
                list.Add(header);
            }
            return list;
        }

        internal static IEnumerable<string> SplitOutsideBrackets(string value)
        {
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"') quoted = !quoted;
                else if (!quoted && c == '<') depth++;
                else if (!quoted && c == '>') depth--;
                else if (!quoted && depth == 0 && c == ',')
                {
                    yield return value.Substring(start, i - start);
                    start = i + 1;
                }
            }
            if (value.Substring(start).Trim().Length > 0)
            {
                yield return value.Substring(start);
            }
        }
    }

    /// <summary>
    /// Transport is a plain string here, taken from the third slash-separated part of the protocol
    /// token, whereas SIPSorcery types it as SIPProtocolsEnum. For example, "SIP/2.0/TCP" yields
    /// "TCP" here even though the protocol enum has no such member.
    /// </summary>
    public class SIPViaHeader
    {
        public string Transport { get; set; } = "UDP";
        public string ContactAddress { get; set; }
        public string Branch { get; set; }
        public string OtherParams { get; set; } = "";

        internal static SIPViaHeader Parse(string value)
        {
            // SIP/2.0/UDP host:port;branch=z9hG4bK...;rport
            var via = new SIPViaHeader();
            value = value.Trim();
            int space = value.IndexOf(' ');
            var proto = value.Substring(0, space).Split('/');
            via.Transport = proto.Length > 2 ? proto[2] : "UDP";
            var parts = value.Substring(space + 1).Split(';');
            via.ContactAddress = parts[0].Trim();
            var other = new StringBuilder();
            foreach (var p in parts.Skip(1))
            {
                var kv = p.Split('=', 2);
                if (kv[0].Trim().Equals("branch", StringComparison.OrdinalIgnoreCase) && kv.Length > 1)
                {
                    via.Branch = kv[1].Trim();
                }
                else
                {
                    other.Append(';').Append(p.Trim());
                }
            }
            via.OtherParams = other.ToString();
            return via;
        }

        public override string ToString() => $"SIP/2.0/{Transport} {ContactAddress};branch={Branch}{OtherParams}";
    }

    /// <summary>Digest parameters of an Authorization or WWW-Authenticate header.</summary>
    public class SIPAuthorisationDigest
    {
        public string Realm { get; set; }
        public string Nonce { get; set; }
        public string Username { get; set; }
        public string URI { get; set; }
        public string Response { get; set; }
        public string Cnonce { get; set; }
        public string NonceCount { get; set; }
        public string Qop { get; set; }
        public string Opaque { get; set; }
        public string Algorithm { get; set; } = "MD5";

        internal static SIPAuthorisationDigest Parse(string value)
        {
            var digest = new SIPAuthorisationDigest();
            value = value.Trim();
            if (!value.StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            foreach (var part in SIPContactHeader.SplitOutsideBrackets(value.Substring(6)))
            {
                var kv = part.Split('=', 2);
                if (kv.Length < 2) continue;
                string v = kv[1].Trim().Trim('"');
                switch (kv[0].Trim().ToLowerInvariant())
                {
                    case "realm": digest.Realm = v; break;
                    case "nonce": digest.Nonce = v; break;
                    case "username": digest.Username = v; break;
                    case "uri": digest.URI = v; break;
                    case "response": digest.Response = v; break;
                    case "cnonce": digest.Cnonce = v; break;
                    case "nc": digest.NonceCount = v; break;
                    case "qop": digest.Qop = v; break;
                    case "opaque": digest.Opaque = v; break;
                    case "algorithm": digest.Algorithm = v; break;
                }
            }
            return digest;
        }

        /// <summary>Challenge form (WWW-Authenticate) or credentials form (Authorization).</summary>
        internal string ToHeaderValue(bool challenge)
        {
            var parts = new List<string>();
            if (!challenge) parts.Add($"username=\"{Username}\"");
            parts.Add($"realm=\"{Realm}\"");
            parts.Add($"nonce=\"{Nonce}\"");
            if (!challenge)
            {
                parts.Add($"uri=\"{URI}\"");
                parts.Add($"response=\"{Response}\"");
            }
            if (Opaque != null) parts.Add($"opaque=\"{Opaque}\"");
            parts.Add($"algorithm={Algorithm}");
            if (Qop != null)
            {
                parts.Add(challenge ? $"qop=\"{Qop}\"" : $"qop={Qop}");
                if (!challenge)
                {
                    parts.Add($"nc={NonceCount}");
                    parts.Add($"cnonce=\"{Cnonce}\"");
                }
            }
            return "Digest " + string.Join(",", parts);
        }
    }

    public class SIPAuthenticationHeader
    {
        /// <summary>True for a WWW-Authenticate challenge, false for Authorization credentials.</summary>
        public bool IsChallenge { get; set; }
        public SIPAuthorisationDigest SIPDigest { get; set; }

        public SIPAuthenticationHeader(SIPAuthorisationDigest digest, bool isChallenge)
        {
            SIPDigest = digest;
            IsChallenge = isChallenge;
        }

        public override string ToString() => (IsChallenge ? "WWW-Authenticate: " : "Authorization: ") + SIPDigest.ToHeaderValue(IsChallenge);
    }

    public class SIPStudioListHeader
    {
        public List<int> Studios { get; set; } = new List<int>();
    }

    public class SIPStudioHeader
    {
        public int Studio { get; set; }
    }

    public class SIPCalloutPathHeader
    {
        public SIPCallOutPathEnum CalloutPath { get; set; }
    }

    /// <summary>
    /// The headers of one SIP message. Studio headers on the wire: "StudioList: 1,2",
    /// "NdiExtensionStudios: 3,4", "Studio: 2", "CalloutPath: primary|teams|whatsapp".
    /// </summary>
    public class SIPHeader
    {
        internal const string StudioListHeaderName = "StudioList";
        internal const string NdiExtensionStudiosHeaderName = "NdiExtensionStudios";
        internal const string StudioHeaderName = "Studio";
        internal const string CalloutPathHeaderName = "CalloutPath";

        private static readonly string[] SupportedExtensions = { "replaces", "norefersub" };

        public List<SIPViaHeader> Vias { get; set; } = new List<SIPViaHeader>();
        public SIPFromHeader From { get; set; }
        public SIPToHeader To { get; set; }
        public string CallId { get; set; }
        public int CSeq { get; set; }
        public SIPMethodsEnum CSeqMethod { get; set; }
        public List<SIPContactHeader> Contact { get; set; } = new List<SIPContactHeader>();
        /// <summary>The Expires header, -1 when absent.</summary>
        public long Expires { get; set; } = -1;
        public int MaxForwards { get; set; } = 70;
        public string ContentType { get; set; }
        public int ContentLength { get; set; }
        public string Require { get; set; }
        public string UserAgent { get; set; }
        public List<SIPAuthenticationHeader> AuthenticationHeaders { get; set; } = new List<SIPAuthenticationHeader>();
        public SIPStudioListHeader GarvidexStudioList { get; set; }
        public SIPStudioListHeader GarvidexNdiExtensionStudios { get; set; }
        public SIPStudioHeader GarvidexStudio { get; set; }
        public SIPCalloutPathHeader GarvidexCalloutPath { get; set; }
        /// <summary>Headers not parsed above, kept as "Name: value".</summary>
        public List<string> UnknownHeaders { get; set; } = new List<string>();

        /// <summary>Required extensions this stack does not support, comma separated, or null.</summary>
        public string UnknownRequireExtension
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Require)) return null;
                var unknown = Require.Split(',').Select(e => e.Trim()).Where(e => e.Length > 0 && !SupportedExtensions.Contains(e.ToLowerInvariant())).ToList();
                return unknown.Count > 0 ? string.Join(",", unknown) : null;
            }
        }

        internal static SIPHeader Parse(IEnumerable<string> headerLines)
        {
            var header = new SIPHeader();
            foreach (var line in headerLines)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    throw new FormatException($"Malformed header line: {line}");
                }
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                switch (name.ToLowerInvariant())
                {
                    case "via":
                    case "v":
                        foreach (var v in value.Split(',')) header.Vias.Add(SIPViaHeader.Parse(v));
                        break;
                    case "from":
                    case "f":
                        header.From = SIPFromHeader.Parse(value);
                        break;
                    case "to":
                    case "t":
                        header.To = SIPToHeader.Parse(value);
                        break;
                    case "call-id":
                    case "i":
                        header.CallId = value;
                        break;
                    case "cseq":
                        var cseq = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        header.CSeq = int.Parse(cseq[0], CultureInfo.InvariantCulture);
                        header.CSeqMethod = SIPRequest.ParseMethod(cseq.Length > 1 ? cseq[1] : "");
                        break;
                    case "contact":
                    case "m":
                        header.Contact.AddRange(SIPContactHeader.ParseList(value));
                        break;
                    case "expires":
                        header.Expires = long.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "max-forwards":
                        header.MaxForwards = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "content-type":
                    case "c":
                        header.ContentType = value;
                        break;
                    case "content-length":
                    case "l":
                        header.ContentLength = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "require":
                        header.Require = header.Require == null ? value : header.Require + "," + value;
                        break;
                    case "user-agent":
                        header.UserAgent = value;
                        break;
                    case "authorization":
                    case "proxy-authorization":
                    case "www-authenticate":
                    case "proxy-authenticate":
                        var digest = SIPAuthorisationDigest.Parse(value);
                        if (digest != null)
                        {
                            header.AuthenticationHeaders.Add(new SIPAuthenticationHeader(digest, name.ToLowerInvariant().EndsWith("authenticate")));
                        }
                        break;
                    default:
                        if (name.Equals(StudioListHeaderName, StringComparison.OrdinalIgnoreCase))
                        {
                            header.GarvidexStudioList = new SIPStudioListHeader { Studios = ParseIntList(value) };
                        }
                        else if (name.Equals(NdiExtensionStudiosHeaderName, StringComparison.OrdinalIgnoreCase))
                        {
                            header.GarvidexNdiExtensionStudios = new SIPStudioListHeader { Studios = ParseIntList(value) };
                        }
                        else if (name.Equals(StudioHeaderName, StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out int studio))
                        {
                            header.GarvidexStudio = new SIPStudioHeader { Studio = studio };
                        }
                        else if (name.Equals(CalloutPathHeaderName, StringComparison.OrdinalIgnoreCase)
                                 && Enum.TryParse(value, true, out SIPCallOutPathEnum path) && Enum.IsDefined(path))
                        {
                            header.GarvidexCalloutPath = new SIPCalloutPathHeader { CalloutPath = path };
                        }
                        else
                        {
                            header.UnknownHeaders.Add(name + ": " + value);
                        }
                        break;
                }
            }
            return header;
        }

        private static List<int> ParseIntList(string value)
        {
            return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToList();
        }

        internal SIPHeader Copy()
        {
            return Parse(ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries));
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var via in Vias) sb.Append("Via: ").Append(via).Append("\r\n");
            if (From != null) sb.Append("From: ").Append(From).Append("\r\n");
            if (To != null) sb.Append("To: ").Append(To).Append("\r\n");
            if (CallId != null) sb.Append("Call-ID: ").Append(CallId).Append("\r\n");
            sb.Append("CSeq: ").Append(CSeq).Append(' ').Append(CSeqMethod).Append("\r\n");
            foreach (var contact in Contact) sb.Append("Contact: ").Append(contact).Append("\r\n");
            sb.Append("Max-Forwards: ").Append(MaxForwards).Append("\r\n");
            if (Expires >= 0) sb.Append("Expires: ").Append(Expires).Append("\r\n");
            if (Require != null) sb.Append("Require: ").Append(Require).Append("\r\n");
            if (UserAgent != null) sb.Append("User-Agent: ").Append(UserAgent).Append("\r\n");
            foreach (var auth in AuthenticationHeaders) sb.Append(auth).Append("\r\n");
            if (GarvidexStudioList != null) sb.Append(StudioListHeaderName).Append(": ").Append(string.Join(",", GarvidexStudioList.Studios)).Append("\r\n");
            if (GarvidexNdiExtensionStudios != null) sb.Append(NdiExtensionStudiosHeaderName).Append(": ").Append(string.Join(",", GarvidexNdiExtensionStudios.Studios)).Append("\r\n");
            if (GarvidexStudio != null) sb.Append(StudioHeaderName).Append(": ").Append(GarvidexStudio.Studio).Append("\r\n");
            if (GarvidexCalloutPath != null) sb.Append(CalloutPathHeaderName).Append(": ").Append(GarvidexCalloutPath.CalloutPath.ToString().ToLowerInvariant()).Append("\r\n");
            foreach (var unknown in UnknownHeaders) sb.Append(unknown).Append("\r\n");
            if (ContentType != null) sb.Append("Content-Type: ").Append(ContentType).Append("\r\n");
            sb.Append("Content-Length: ").Append(ContentLength).Append("\r\n");
            return sb.ToString();
        }
    }

    public abstract class SIPMessageBase
    {
        public SIPHeader Header { get; set; }
        public string Body { get; set; }
        public SIPEndPoint RemoteSIPEndPoint { get; set; }
        public SIPEndPoint LocalSIPEndPoint { get; set; }

        internal abstract string FirstLine { get; }

        public override string ToString()
        {
            Header.ContentLength = Body == null ? 0 : Encoding.UTF8.GetByteCount(Body);
            return FirstLine + "\r\n" + Header + "\r\n" + Body;
        }

        internal byte[] GetBytes() => Encoding.UTF8.GetBytes(ToString());

        /// <summary>Splits a datagram into first line, header lines (unfolded) and body.</summary>
        internal static (string firstLine, List<string> headers, string body) Split(string message)
        {
            int end = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string head = end >= 0 ? message.Substring(0, end) : message;
            string body = end >= 0 ? message.Substring(end + 4) : "";
            var lines = head.Split("\r\n").ToList();
            var headers = new List<string>();
            foreach (var line in lines.Skip(1))
            {
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && headers.Count > 0)
                {
                    headers[headers.Count - 1] += " " + line.Trim();
                }
                else if (line.Length > 0)
                {
                    headers.Add(line);
                }
            }
            return (lines[0], headers, body);
        }
    }

    public class SIPRequest : SIPMessageBase
    {
        public SIPMethodsEnum Method { get; set; }
        public SIPURI URI { get; set; }

        public string StatusLine => $"{Method} {URI} SIP/2.0";

        internal override string FirstLine => StatusLine;

        public SIPRequest(SIPMethodsEnum method, SIPURI uri)
        {
            Method = method;
            URI = uri;
            Header = new SIPHeader();
        }

        /// <summary>
        /// This stub's method enum lists only six methods and the lookup is case-sensitive, so
        /// "SUBSCRIBE", "NOTIFY", "REFER" or a lower-case "invite" all come back as UNKNOWN.
        /// SIPSorcery's method enum also defines methods such as SUBSCRIBE, NOTIFY, REFER, INFO,
        /// MESSAGE, PRACK and UPDATE.
        /// </summary>
        internal static SIPMethodsEnum ParseMethod(string method)
        {
            return Enum.TryParse(method.Trim(), false, out SIPMethodsEnum m) ? m : SIPMethodsEnum.UNKNOWN;
        }

        public static SIPRequest ParseSIPRequest(string message)
        {
            var (firstLine, headers, body) = Split(message);
            var parts = firstLine.Split(' ');
            if (parts.Length != 3 || parts[2] != "SIP/2.0")
            {
                throw new FormatException($"Bad request line: {firstLine}");
            }
            var request = new SIPRequest(ParseMethod(parts[0]), SIPURI.ParseSIPURI(parts[1]))
            {
                Header = SIPHeader.Parse(headers)
            };
            request.Body = body.Length > 0 ? body : null;
            if (request.Header.Vias.Count == 0 || request.Header.CallId == null || request.Header.From == null || request.Header.To == null)
            {
                throw new FormatException("Request is missing Via, From, To or Call-ID.");
            }
            return request;
        }
    }

    public class SIPResponse : SIPMessageBase
    {
        public SIPResponseStatusCodesEnum Status { get; set; }
        public string ReasonPhrase { get; set; }

        public int StatusCode => (int)Status;

        public string ShortDescription => $"{StatusCode} {ReasonPhrase}";

        internal override string FirstLine => $"SIP/2.0 {StatusCode} {ReasonPhrase}";

        public SIPResponse(SIPResponseStatusCodesEnum status, string reasonPhrase)
        {
            Status = status;
            ReasonPhrase = reasonPhrase ?? DefaultReason(status);
            Header = new SIPHeader();
        }

        internal static string DefaultReason(SIPResponseStatusCodesEnum status)
        {
            switch (status)
            {
                case SIPResponseStatusCodesEnum.Ok: return "OK";
                case SIPResponseStatusCodesEnum.Unauthorised: return "Unauthorized";
                case SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist: return "Call/Transaction Does Not Exist";
                default:
                    // "BusyHere" -> "Busy Here"
                    var name = status.ToString();
                    return string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
            }
        }

        /// <summary>A response to the request, sent back to where the request came from.</summary>
        public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string reasonPhrase)
        {
            var response = new SIPResponse(status, reasonPhrase);
            response.Header.Vias = request.Header.Vias.Select(v => SIPViaHeader.Parse(v.ToString())).ToList();
            response.Header.From = SIPFromHeader.Parse(request.Header.From.ToString());
            response.Header.To = SIPToHeader.Parse(request.Header.To.ToString());
            if (response.Header.To.ToTag == null && status != SIPResponseStatusCodesEnum.Trying)
            {
                response.Header.To.ToTag = request.Header.CallId.GetHashCode().ToString("x8");
            }
            response.Header.CallId = request.Header.CallId;
            response.Header.CSeq = request.Header.CSeq;
            response.Header.CSeqMethod = request.Header.CSeqMethod;
            response.RemoteSIPEndPoint = request.RemoteSIPEndPoint;
            response.LocalSIPEndPoint = request.LocalSIPEndPoint;
            return response;
        }

        public static SIPResponse ParseSIPResponse(string message)
        {
            var (firstLine, headers, body) = Split(message);
            var parts = firstLine.Split(' ', 3);
            if (parts.Length < 2 || parts[0] != "SIP/2.0" || !int.TryParse(parts[1], out int code))
            {
                throw new FormatException($"Bad status line: {firstLine}");
            }
            var response = new SIPResponse((SIPResponseStatusCodesEnum)code, parts.Length > 2 ? parts[2] : "")
            {
                Header = SIPHeader.Parse(headers)
            };
            response.Body = body.Length > 0 ? body : null;
            return response;
        }
    }
}
