/*
 * Holds a fixed, self-contained HTML page as a compile-time string; nothing builds or varies it at
 * runtime, so changing any wording means editing the literal and rebuilding.
 */
namespace BravoTo.WebHost.Controllers;

/// <summary>
/// The page the collaboration server serves to the browser after the user has accepted the
/// server's self-signed certificate.
/// </summary>
static class TrustPage
{
  /// <summary>
  /// Every piece is a string literal, so the concatenation is folded into one constant at compile
  /// time, and each line ends in \r\n. The styles sit in an inline style element and there is no
  /// external stylesheet, script or image, so the page renders without any further request.
  /// Non-ASCII characters such as umlauts, the sharp s, dashes and quotation marks are written as
  /// HTML entities, which keeps the source plain ASCII even though the page declares utf-8. The
  /// same message appears twice, in an English section and a German section marked with lang
  /// attributes and split by a horizontal rule, so a text change has to be made in both. The check
  /// mark is aria-hidden, so screen readers skip it. The root declares both light and dark color
  /// schemes, but the body and card use fixed dark colours.
  /// </summary>
  public const string Html =
"<!DOCTYPE html>\r\n" +
"<html lang=\"en\">\r\n" +
"<head>\r\n" +
"  <meta charset=\"utf-8\" />\r\n" +
"  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />\r\n" +
"  <title>Collaboration Server &mdash; Certificate Trusted</title>\r\n" +
"  <style>\r\n" +
"    :root { color-scheme: light dark; }\r\n" +
"    * { box-sizing: border-box; }\r\n" +
"    body {\r\n" +
"      margin: 0; min-height: 100vh;\r\n" +
"      display: flex; align-items: center; justify-content: center;\r\n" +
"      font-family: Segoe UI, Tahoma, Arial, sans-serif;\r\n" +
"      background: #0f1419; color: #e7edf3; padding: 2rem;\r\n" +
"    }\r\n" +
"    .card {\r\n" +
"      max-width: 34rem; width: 100%;\r\n" +
"      background: #1b232c; border: 1px solid #2c3742; border-radius: 12px;\r\n" +
"      padding: 2.25rem 2.25rem 2rem; box-shadow: 0 10px 30px rgba(0,0,0,.35);\r\n" +
"      text-align: center;\r\n" +
"    }\r\n" +
"    .check {\r\n" +
"      width: 56px; height: 56px; margin: 0 auto 1.25rem;\r\n" +
"      border-radius: 50%; background: #1f7a4d;\r\n" +
"      display: flex; align-items: center; justify-content: center;\r\n" +
"      font-size: 30px; line-height: 1; color: #fff;\r\n" +
"    }\r\n" +
"    h1 { font-size: 1.4rem; margin: 0 0 .75rem; }\r\n" +
"    p  { margin: 0 0 1rem; line-height: 1.55; color: #b8c4cf; }\r\n" +
"    .hint {\r\n" +
"      margin-top: 1.25rem; padding: .85rem 1rem; border-radius: 8px;\r\n" +
"      background: #14202b; border: 1px solid #26333f; color: #cdd8e2; font-size: .95rem;\r\n" +
"    }\r\n" +
"    .lang-divider {\r\n" +
"      margin: 1.75rem 0 1.5rem; border: 0; border-top: 1px solid #2c3742;\r\n" +
"    }\r\n" +
"    .lang-label {\r\n" +
"      display: inline-block; margin-bottom: .5rem; font-size: .72rem;\r\n" +
"      letter-spacing: .08em; text-transform: uppercase; color: #7d8b98;\r\n" +
"    }\r\n" +
"    .footer { margin-top: 1.75rem; font-size: .8rem; color: #7d8b98; }\r\n" +
"  </style>\r\n" +
"</head>\r\n" +
"<body>\r\n" +
"  <main class=\"card\">\r\n" +
"    <div class=\"check\" aria-hidden=\"true\">&#10003;</div>\r\n" +
"\r\n" +
"    <section lang=\"en\">\r\n" +
"      <span class=\"lang-label\">English</span>\r\n" +
"      <h1>Collaboration Server certificate trusted</h1>\r\n" +
"      <p>\r\n" +
"        Your browser can now establish a secure connection to the Collaboration Server.\r\n" +
"        This one-time confirmation was required because the server uses its own\r\n" +
"        (self-signed) security certificate.\r\n" +
"      </p>\r\n" +
"      <div class=\"hint\">\r\n" +
"        You can close this tab and return to the MAGIC client. In the video connection\r\n" +
"        notice, press <strong>&ldquo;Try again&rdquo;</strong> to reconnect.\r\n" +
"      </div>\r\n" +
"    </section>\r\n" +
"\r\n" +
"    <hr class=\"lang-divider\" />\r\n" +
"\r\n" +
"    <section lang=\"de\">\r\n" +
"      <span class=\"lang-label\">Deutsch</span>\r\n" +
"      <h1>Zertifikat des Collaboration Servers vertrauensw&uuml;rdig</h1>\r\n" +
"      <p>\r\n" +
"        Ihr Browser kann nun eine sichere Verbindung zum Collaboration Server herstellen.\r\n" +
"        Diese einmalige Best&auml;tigung war erforderlich, weil der Server ein eigenes\r\n" +
"        (selbstsigniertes) Sicherheitszertifikat verwendet.\r\n" +
"      </p>\r\n" +
"      <div class=\"hint\">\r\n" +
"        Sie k&ouml;nnen diesen Tab schlie&szlig;en und zum MAGIC-Client zur&uuml;ckkehren.\r\n" +
"        Klicken Sie im Hinweis zur Videoverbindung auf\r\n" +
"        <strong>&bdquo;Erneut versuchen&ldquo;</strong>, um die Verbindung herzustellen.\r\n" +
"      </div>\r\n" +
"    </section>\r\n" +
"\r\n" +
"    <div class=\"footer\">Northwind Systems Ltd &middot; Collaboration Server</div>\r\n" +
"  </main>\r\n" +
"</body>\r\n" +
"</html>";
}
