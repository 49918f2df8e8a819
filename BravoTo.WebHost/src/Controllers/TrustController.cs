/*
 * Serves a fixed bilingual HTML page at /trust telling the user, in English and German, that the
 * browser now accepts the server's self-signed certificate and that they can return to the client
 * and retry the video connection. The action reads no input and keeps no state. It only reports
 * this outcome and does not inspect the connection or the certificate itself.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BravoTo.WebHost.Controllers
{
    /// <summary>
    /// Derives from Controller so the action can use the Content helper to build its response.
    /// </summary>
    public class TrustController : Controller
    {
        /// <summary>
        /// AllowAnonymous lets the page load even when an authorization policy applies to the app
        /// or controller, so a user who has not signed in still sees it. The leading slash makes
        /// /trust an absolute route, and the page answers GET requests only.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [Route("/trust")]
        public IActionResult Index()
        {
            // Verbatim string, so each double quote in the markup is doubled. Umlauts, typographic
            // quotes and symbols are written as HTML entities, which keeps the literal ASCII.
            // Nothing is interpolated into the page.
            var html = @"<!DOCTYPE html>
<html lang=""en"">
<head>
  <meta charset=""utf-8"" />
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
  <title>Collaboration Server &mdash; Certificate Trusted</title>
  <style>
    :root { color-scheme: light dark; }
    * { box-sizing: border-box; }
    body {
      margin: 0; min-height: 100vh;
      display: flex; align-items: center; justify-content: center;
      font-family: Segoe UI, Tahoma, Arial, sans-serif;
      background: #0f1419; color: #e7edf3; padding: 2rem;
    }
    .card {
      max-width: 34rem; width: 100%;
      background: #1b232c; border: 1px solid #2c3742; border-radius: 12px;
      padding: 2.25rem 2.25rem 2rem; box-shadow: 0 10px 30px rgba(0,0,0,.35);
      text-align: center;
    }
    .check {
      width: 56px; height: 56px; margin: 0 auto 1.25rem;
      border-radius: 50%; background: #1f7a4d;
      display: flex; align-items: center; justify-content: center;
      font-size: 30px; line-height: 1; color: #fff;
    }
    h1 { font-size: 1.4rem; margin: 0 0 .75rem; }
    p  { margin: 0 0 1rem; line-height: 1.55; color: #b8c4cf; }
    .hint {
      margin-top: 1.25rem; padding: .85rem 1rem; border-radius: 8px;
      background: #14202b; border: 1px solid #26333f; color: #cdd8e2; font-size: .95rem;
    }
    .lang-divider {
      margin: 1.75rem 0 1.5rem; border: 0; border-top: 1px solid #2c3742;
    }
    .lang-label {
      display: inline-block; margin-bottom: .5rem; font-size: .72rem;
      letter-spacing: .08em; text-transform: uppercase; color: #7d8b98;
    }
    .footer { margin-top: 1.75rem; font-size: .8rem; color: #7d8b98; }
  </style>
</head>
<body>
  <main class=""card"">
    <div class=""check"" aria-hidden=""true"">&#10003;</div>

    <section lang=""en"">
      <span class=""lang-label"">English</span>
      <h1>Collaboration Server certificate trusted</h1>
      <p>
        Your browser can now establish a secure connection to the Collaboration Server.
        This one-time confirmation was required because the server uses its own
        (self-signed) security certificate.
      </p>
      <div class=""hint"">
        You can close this tab and return to the MAGIC client. In the video connection
        notice, press <strong>&ldquo;Try again&rdquo;</strong> to reconnect.
      </div>
    </section>

    <hr class=""lang-divider"" />

    <section lang=""de"">
      <span class=""lang-label"">Deutsch</span>
      <h1>Zertifikat des Collaboration Servers vertrauensw&uuml;rdig</h1>
      <p>
        Ihr Browser kann nun eine sichere Verbindung zum Collaboration Server herstellen.
        Diese einmalige Best&auml;tigung war erforderlich, weil der Server ein eigenes
        (selbstsigniertes) Sicherheitszertifikat verwendet.
      </p>
      <div class=""hint"">
        Sie k&ouml;nnen diesen Tab schlie&szlig;en und zum MAGIC-Client zur&uuml;ckkehren.
        Klicken Sie im Hinweis zur Videoverbindung auf
        <strong>&bdquo;Erneut versuchen&ldquo;</strong>, um die Verbindung herzustellen.
      </div>
    </section>

    <div class=""footer"">GARVIDEX Sample Systems Ltd &middot; Collaboration Server</div>
  </main>
</body>
</html>";

            // Sets the content type explicitly, because Content with a string alone sends
            // text/plain and the browser would show the raw markup.
            return Content(html, "text/html; charset=utf-8");
        }
    }
}
