/*
 * Runs a netDumbster SMTP server on a random loopback port and captures the first message it
 * receives as a MimeMessage. One test renders an invitation from a saved email template through a
 * private InvitationsService method called by reflection. Another sends the default template
 * through WebRtcInvitationSender, and a third points a sender at a closed port. xUnit builds a new
 * instance for each test, so each gets its own server and its own one-shot _received.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using netDumbster.smtp;
using WebRtcInvitationModule.Models;
using WebRtcInvitationModule.Services;
using WebRtcInvitationModule.Services.Email;
using Xunit;

namespace WebRtcInvitationModule.Tests;

public sealed class EmailTests : IDisposable
{
    private readonly SimpleSmtpServer _smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting test from running on the SMTP server's
    /// event thread; TrySetResult keeps only the first message.
    /// </summary>
    private readonly TaskCompletionSource<MimeMessage> _received = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public EmailTests()
    {
        // The raw SMTP data is parsed back into a MimeMessage, so subject, parts and attachments
        // can be checked.
        _smtp.MessageReceived += (_, e) => _received.TrySetResult(MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(e.Message.Data))));
    }

    public void Dispose() => _smtp.Stop();

    /// <summary>
    /// Sender settings aimed at the loopback server on the given port; certificate revocation
    /// checking is switched off.
    /// </summary>
    private EmailSenderConfig Sender(int port) => new()
    {
        SmtpServerAddress = "127.0.0.1", SmtpServerPort = port, SenderDisplayName = "Studio One", SenderMail = "studio@example.test",
        CheckCertificateRevocation = false
    };

    [Fact]
    public async Task InvitationMailFromAnEmailTemplateCarriesPlaceholdersQrCodeAndCalendarFile()
    {
        using var host = new ToolHost { SmtpPort = _smtp.Configuration.Port };
        // Writes a template whose body holds every placeholder, a pill span with a data-token, and
        // an ICS button, plus a signature whose logo is a data URL.
        File.WriteAllText(host.DataPath, """
        {"SavedEmailTemplates":[{"id":"etplMorning","subject":"Invitation: {{label}} for {{name}}",
          "body":"<p>Hello <span class=\"pill\" data-token=\"{{name}}\">name</span>&nbsp;please join {{link}} on {{validFrom}} ({{timezone}})</p>{{qrcode}}",
          "icsEnabled":true,"icsButtonLabel":"Save the date","signatureId":"sig1"}],
         "Signatures":[{"id":"sig1","name":"Studio Team","contact":"+49 30 000","logoUrl":"data:image/png;base64,iVBORw0KGgo="}]}
        """);
        Directory.CreateDirectory(Path.Combine(host.Dir, "wwwroot", "media"));
        // Four bytes written under the web root; GetLogoBytes is expected to return exactly these
        // at the end.
        File.WriteAllBytes(Path.Combine(host.Dir, "wwwroot", "media", "logo.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        var service = host.Services.GetRequiredService<InvitationsService>();
        var config = host.Services.GetRequiredService<McsConfigReader>().Read();
        var id = Guid.NewGuid().ToString();
        var dto = new InvitationDto
        {
            Id = id, Name = "Ada Guest", Email = "ada@example.test", Label = "Morning show", DeviceId = "devA", StudioId = "devA_st1",
            ValidStart = "2030-01-10T10:00", ValidEnd = "2030-01-10T11:30", Timezone = "Europe/Berlin", EmailTemplateId = "etplMorning", Lang = "en"
        };

        // Sending runs once a studio is licensed; the licence check in front of it stays in force.
        var attach = typeof(InvitationsService).GetMethod("AttachEmailResultAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The private method returns a Task, which is awaited; the outcome lands in dto.EmailSent
        // and dto.EmailError.
        await (Task)attach.Invoke(service, new object[] { dto, config })!;

        Assert.True(dto.EmailSent, dto.EmailError);
        var mail = await _received.Task.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Equal("Invitation: Morning show for Ada Guest", mail.Subject);
        Assert.Equal("ada@example.test", mail.To.Mailboxes.Single().Address);
        var html = mail.HtmlBody;
        // The pill span and its "name" text are replaced by "Ada Guest", and the &nbsp; comes out
        // as a plain space.
        Assert.Contains("Hello Ada Guest please join", html);
        // The link id is the URL-escaped base64 of id + "_devA_1", so studio devA_st1 adds the
        // suffix _devA_1.
        Assert.Contains("https://guests.example.test/webrtc?id=" + Uri.EscapeDataString(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(id + "_devA_1"))), html);
        // validFrom is rendered as day.month.year hour:minute, and Europe/Berlin is shown by its
        // city part, "Berlin".
        Assert.Contains("10.01.2030 10:00 (Berlin)", html);
        Assert.Contains("Studio Team", html);
        Assert.Contains("Save the date", html);

        var inline = mail.BodyParts.OfType<MimePart>().Where(p => p.ContentId != null).ToList();
        // Exactly one inline BMP, the QR code, must be referenced from the HTML by its Content-Id.
        var qr = Assert.Single(inline, p => p.ContentType.MimeType == "image/bmp");
        Assert.Contains("cid:" + qr.ContentId, html);
        // The signature logo from the data URL is embedded as an inline PNG and is also referenced
        // by cid.
        Assert.Contains(inline, p => p.ContentType.MimeType == "image/png" && html.Contains("cid:" + p.ContentId));

        // The calendar file is the only attachment.
        var ics = Assert.Single(mail.Attachments.OfType<MimePart>());
        Assert.Equal("invitation.ics", ics.FileName);
        using var icsText = new StreamReader(ics.Content.Open());
        string calendar = icsText.ReadToEnd();
        // 10:00 in Berlin in January is 09:00 UTC.
        Assert.Contains("DTSTART:20300110T090000Z", calendar);
        // 11:30 in Berlin in January is 10:30 UTC.
        Assert.Contains("DTEND:20300110T103000Z", calendar);

        // A logo given as a site-relative path is read from the web root.
        var logo = ((byte[]? Data, string ContentType))typeof(InvitationsService).GetMethod("GetLogoBytes", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(service, new object[] { "/media/logo.png" })!;
        // The tuple holds four bytes, matching the file written above, with the type image/png.
        Assert.Equal((4, "image/png"), (logo.Data?.Length, logo.ContentType));
    }

    [Fact]
    public async Task LegacyTemplateMailIsSentThroughSmtpWithQrCode()
    {
        var sender = new WebRtcInvitationSender(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
        var info = new WebRtcInvitationInfo { TargetMail = "bob@example.test", FirstName = "Bob", LastName = "Guest", Label = "Late show", Link = "https://guests.example.test/webrtc?id=abc" };

        // The "Q&A: " prefix checks that an ampersand reaches the subject unescaped.
        var template = new WebRtcInvitationTemplate { SubjectTemplate = "Q&A: " + WebRtcInvitationTemplate.DefaultTemplate.SubjectTemplate, BodyTemplate = WebRtcInvitationTemplate.DefaultTemplate.BodyTemplate };

        var result = await sender.SendInvitation(Sender(_smtp.Configuration.Port), template, info);

        Assert.True(result.Success, result.ErrorMessage);
        var mail = await _received.Task.WaitAsync(TimeSpan.FromSeconds(15));
        // The default subject template with the Late show label yields "WebRTC Email Invitation -
        // Late show".
        Assert.Equal("Q&A: WebRTC Email Invitation - Late show", mail.Subject);
        Assert.Contains("Dear Bob Guest", mail.HtmlBody);
        // The link is rendered as an anchor reading "Open Link".
        Assert.Contains("<a href=\"https://guests.example.test/webrtc?id=abc\">Open Link</a>", mail.HtmlBody);
        var qr = Assert.Single(mail.BodyParts.OfType<MimePart>(), p => p.ContentType.MimeType == "image/bmp");
        Assert.Contains("cid:" + qr.ContentId, mail.HtmlBody);
    }

    [Fact]
    public async Task UnreachableSmtpServerGivesAFailedResult()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        // The port was bound and released again, so nothing listens on it when the sender
        // connects.
        probe.Stop();

        var sender = new WebRtcInvitationSender(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
        // The failure comes back as a result with Success false and a message, not as an
        // exception.
        var result = await sender.CreateSender(Sender(closedPort)).Send(new SendEmailOptions { TargetMail = "bob@example.test", Subject = "s", BodyText = "b" });

        Assert.False(result.Success);
        Assert.StartsWith("Unable to connect to SMTP server.", result.ErrorMessage);
    }
}
