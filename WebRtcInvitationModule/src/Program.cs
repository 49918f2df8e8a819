/*
 * Hosts the web tool: Main sets up Serilog and runs RunAsync, which registers services, builds the
 * app, wires the middleware and maps the HTTP endpoints and the SignalR hub. The Identity store is
 * SQL Server or a SQLite file found next to McsConfigPath, and startup stops with an exception if
 * neither can be resolved. Login goes through SignInManager, which writes the cookie checked by
 * the role policies "WebRtcTool" and "WebRtcAdmin". Invitation endpoints call InvitationsService
 * after a licence check. Template, signature and studio-default endpoints write through
 * McsConfigReader, then push the change to hub clients, where a failed push is only logged. The
 * static helpers at the end are shared by the handlers.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Serilog;
using WebRtcInvitationModule.Models;
using WebRtcInvitationModule.Services;
using Data = WebRtcInvitationModule.Data;
using Hubs = WebRtcInvitationModule.Hubs;

//********************************************************************************************************
/// <summary>
/// Startup, configuration, and HTTP request pipeline/routing for the WebRTC Invitation tool. Sets up Serilog
/// logging, Entity Framework Core, ASP.NET Core Identity cookie authentication, the SignalR hub used by the
/// browser UI, serves the web UI (wwwroot/) and maps the REST endpoints.
/// </summary>
//********************************************************************************************************
internal class Program
{
  //*******************************************************************************************************
  /// <summary>
  /// Sets up Serilog file + console logging, then starts the web application.
  /// </summary>
  //*******************************************************************************************************
  private static async Task Main(string[] args)
  {
    // The global minimum level is Information, but the Microsoft and Microsoft.AspNetCore
    // namespaces only log Warning and above. The file sink writes compact JSON, starts a new dated
    // file each day, keeps 14 files and rolls to a new file once one reaches 1 GiB (1024^3 bytes)
    // instead of stopping. shared: true lets more than one process append to the same file.
    Log.Logger = new LoggerConfiguration()
        .MinimumLevel.Information()
        .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
        .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Warning)
        .Enrich.FromLogContext()
        .WriteTo.File(
            new Serilog.Formatting.Compact.CompactJsonFormatter(),
            "logs/WebRtcInvitationModule-.clef",
            rollingInterval: Serilog.RollingInterval.Day,
            retainedFileCountLimit: 14,
            fileSizeLimitBytes: 1073741824,
            shared: true,
            rollOnFileSizeLimit: true)
        .WriteTo.Console(outputTemplate: "{Timestamp:dd.MM.yyyy} {Timestamp:HH:mm:ss} [{Level:u3}]:\t{Message:lj}{NewLine}{Exception}")
        .CreateLogger();

    // Any exception escaping RunAsync is logged here as Fatal and not rethrown, so Main still
    // completes. This includes the InvalidOperationExceptions thrown for missing database
    // configuration.
    try
    {
      await RunAsync(args);
    }
    catch (Exception ex)
    {
      Log.Fatal(ex, "WebRtcInvitationModule terminated unexpectedly during startup.");
    }
    finally
    {
      // Flushes buffered events so the last entries, such as the Fatal one above, reach the file
      // and console before the process ends.
      Log.CloseAndFlush();
    }
  }

  /// <summary>
  /// Registers services, builds the app, adds middleware in the order it must run, maps endpoints,
  /// then blocks in app.Run until shutdown. Middleware added after Build runs in the order it is
  /// written, so moving those calls changes behaviour.
  /// </summary>
  internal static async Task RunAsync(string[] runArgs)
  {
    var builder = WebApplication.CreateBuilder(runArgs);
    // Routes framework and host logging into the static Log.Logger that Main configured, so both
    // go to the same sinks.
    builder.Host.UseSerilog();

    builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(options =>
    {
      // Lets minimal-API JSON bodies bind regardless of property name casing, so "deviceId" and
      // "DeviceId" both fill DeviceId.
      options.SerializerOptions.PropertyNameCaseInsensitive = true;
    });

    // The ASP.NET Identity tables live either in SQL Server (ConnectionStrings:SharedIdentityDb) or in MCS's
    // SQLite database file next to the file named by McsConfigPath. SharedIdentityDb wins if both are set.
    string? sharedDbConnectionString = builder.Configuration.GetConnectionString("SharedIdentityDb");
    // Used only when no SharedIdentityDb connection string is set.
    string? mcsConfigPath = builder.Configuration["McsConfigPath"];
    // Set only in the SQLite branch below, and read later to decide whether to switch the file to
    // WAL.
    bool useSqliteForSharedDb = false;

    if (!string.IsNullOrWhiteSpace(sharedDbConnectionString))
    {
      // Both the context and its options are scoped, so each request gets its own
      // ApplicationDbContext.
      builder.Services.AddDbContext<Data.ApplicationDbContext>(options =>
          options.UseSqlServer(sharedDbConnectionString), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
    }
    else
    {
      // With neither setting present there is no Identity store to use, so startup aborts and Main
      // logs the exception.
      if (string.IsNullOrWhiteSpace(mcsConfigPath))
      {
        throw new InvalidOperationException(
            "Neither ConnectionStrings:SharedIdentityDb nor McsConfigPath is configured. Set SharedIdentityDb to "
            + "MCS's own SQL Server connection string if that MCS install uses SQL Server for Identity, or set "
            + "McsConfigPath so this app can find MCS's SQLite Identity database (GarvidexBravoToDb.db) "
            + "next to it.");
      }

      // A relative McsConfigPath is resolved against the process's current working directory.
      string fullMcsConfigPath = Path.GetFullPath(mcsConfigPath);
      if (!File.Exists(fullMcsConfigPath))
      {
        throw new InvalidOperationException(
            $"McsConfigPath is set to '{fullMcsConfigPath}' but that file does not exist. Check the McsConfigPath "
            + "configuration value and confirm MCS is actually installed at that location on this machine.");
      }

      // The path names an existing file, so it has a parent directory and the null-forgiving
      // operator holds.
      string serverDirectory = Path.GetDirectoryName(fullMcsConfigPath)!;
      string sharedDbPath = Path.Combine(serverDirectory, "GarvidexBravoToDb.db");
      if (!File.Exists(sharedDbPath))
      {
        throw new InvalidOperationException(
            $"McsConfigPath resolved to '{fullMcsConfigPath}', but the expected Identity database "
            + $"'{sharedDbPath}' does not exist next to it. Confirm MCS has been run at least once "
            + "on this machine (so it can create its own Identity database), or set "
            + "ConnectionStrings:SharedIdentityDb explicitly.");
      }

      // The same connection string is reused below to open the database once for the WAL switch.
      sharedDbConnectionString = $"Data Source={sharedDbPath}";
      useSqliteForSharedDb = true;

      builder.Services.AddDbContext<Data.ApplicationDbContext>(options =>
          options.UseSqlite(sharedDbConnectionString), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
    }

    // Switch the shared SQLite database to WAL so concurrent readers and writers don't fail with
    // "database is locked". WAL is a persistent property of the database file.
    if (useSqliteForSharedDb)
    {
      // Opened at startup, before the app is built. If the file cannot be opened, the exception
      // reaches Main's catch and the app never starts listening. The using declarations dispose
      // the command and connection when the if block ends.
      using var sqliteConnection = new Microsoft.Data.Sqlite.SqliteConnection(sharedDbConnectionString);
      sqliteConnection.Open();
      using var walCmd = sqliteConnection.CreateCommand();
      walCmd.CommandText = "PRAGMA journal_mode=WAL;";
      walCmd.ExecuteNonQuery();
    }

    // AddIdentityCore registers no cookie scheme, so the cookie is added explicitly below.
    // AddSignInManager is what makes PasswordSignInAsync available to the login endpoint. AddRoles
    // makes the sign-in principal carry role claims, which RequireRole checks.
    builder.Services.AddIdentityCore<IdentityUser>() //match MCS
        .AddRoles<IdentityRole>() //match MCS
        .AddEntityFrameworkStores<Data.ApplicationDbContext>()
        .AddSignInManager();

    builder.Services.Configure<IdentityOptions>(options =>
    {
        // These settings only take effect because login calls PasswordSignInAsync with
        // lockoutOnFailure: true. After 5 failed attempts the account is locked for 15 minutes.
        options.Lockout.AllowedForNewUsers = true;
        options.Lockout.MaxFailedAccessAttempts = 5;
        options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
    });

    // Registered as a singleton so its per-IP state is shared by every request for the life of the
    // process.
    builder.Services.AddSingleton<LoginRateLimiter>();

    // The scheme must be IdentityConstants.ApplicationScheme because SignInManager signs into that
    // scheme. Making it the default means every request's cookie is read without naming a scheme.
    builder.Services.AddAuthentication(Microsoft.AspNetCore.Identity.IdentityConstants.ApplicationScheme)
        .AddCookie(Microsoft.AspNetCore.Identity.IdentityConstants.ApplicationScheme, options =>
        {
          options.Cookie.Name = "WebRtcInvitationModule.Auth";
          options.Cookie.SameSite = SameSiteMode.Strict;
          // In Development the cookie is also sent over plain HTTP. Everywhere else it is only
          // sent over HTTPS.
          options.Cookie.SecurePolicy = builder.Environment.IsDevelopment() ? CookieSecurePolicy.SameAsRequest : CookieSecurePolicy.Always;
          // The 30-minute lifetime is sliding: cookie authentication reissues the cookie once more
          // than half the time has passed, so active users stay signed in.
          options.ExpireTimeSpan = TimeSpan.FromMinutes(30);
          options.SlidingExpiration = true;
          // Instead of a 302 redirect to a login page, the browser's API calls get a bare 401 or
          // 403 status they can act on.
          options.Events.OnRedirectToLogin = ctx => { ctx.Response.StatusCode = StatusCodes.Status401Unauthorized; return Task.CompletedTask; };
          options.Events.OnRedirectToAccessDenied = ctx => { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return Task.CompletedTask; };
        });

    builder.Services.AddAuthorization(options =>
    {
      // RequireRole with several roles passes if the user holds any one of them.
      options.AddPolicy("WebRtcTool", p => p.RequireRole("Administrator", "WebRtcToolUser"));
      options.AddPolicy("WebRtcAdmin", p => p.RequireRole("Administrator"));
    });

    builder.Services.AddSingleton<McsConfigReader>();
    builder.Services.AddSingleton<WebRtcInvitationModule.Services.Email.WebRtcInvitationSender>();
    builder.Services.AddSingleton<InvitationsService>();
    // Named HttpClient "Mcs" with a 3-second timeout, for consumers that ask IHttpClientFactory
    // for that name.
    builder.Services.AddHttpClient("Mcs", client => client.Timeout = TimeSpan.FromSeconds(3));
    builder.Services.AddSingleton<McsNotifier>();
    builder.Services.AddSignalR();

    var app = builder.Build();

    // Resolved eagerly, not lazily on first request, so the notifier is running from startup on.
    app.Services.GetRequiredService<McsNotifier>();

    // Development shows the detailed exception page. Otherwise the handler below logs the real
    // error and returns only a generic JSON body.
    if (app.Environment.IsDevelopment())
      app.UseDeveloperExceptionPage();
    else
      app.UseExceptionHandler(errorApp => errorApp.Run(async context =>
      {
        // The feature carries the original exception and request path. The null-conditional guards
        // cover the case where it is absent.
        var feature = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerPathFeature>();
        var logger = context.RequestServices.GetRequiredService<ILogger<Program>>();
        logger.LogError(feature?.Error, "Unhandled exception on {Path}.", feature?.Path);
        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
        context.Response.ContentType = "application/problem+json";
        await context.Response.WriteAsJsonAsync(new { message = "An unexpected error occurred.", status = StatusCodes.Status500InternalServerError });
      }));

    // Authentication must run before authorization so the policies see the cookie's user. Both run
    // before the index.html middleware and static files.
    app.UseAuthentication();
    app.UseAuthorization();

    // index.html is served with a ?v=<last-modified ticks> cache-buster appended to each local JS/CSS
    // reference, so browsers pick up new builds while index.html itself is never cached.
    var localAssetReference = new System.Text.RegularExpressions.Regex(
        "(src|href)=\"(\\./)?((?:lib|assets)/[^\"?#]+\\.(?:js|css)|support\\.js)\"",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    // Serves index.html itself with versioned asset URLs. The regex matches src/href values under
    // lib/ or assets/ ending in .js or .css, plus support.js, with an optional "./" prefix. For
    // example, src="./lib/app.js" becomes src="./lib/app.js?v=" followed by that file's
    // last-modified UTC ticks. Values that already contain ? or # do not match, because the
    // character class stops before them and the closing quote is then required.
    app.Use(async (ctx, next) =>
    {
      // Only GET or HEAD for "/" or "/index.html" (case-insensitive) is handled here. Every other
      // request goes on to the next middleware unchanged.
      string path = ctx.Request.Path.Value ?? "";
      if ((HttpMethods.IsGet(ctx.Request.Method) || HttpMethods.IsHead(ctx.Request.Method))
          && (path == "/" || path.Equals("/index.html", StringComparison.OrdinalIgnoreCase)))
      {
        var indexFile = app.Environment.WebRootFileProvider.GetFileInfo("index.html");
        // If the web root has no physical index.html, the request falls through to UseDefaultFiles
        // and UseStaticFiles.
        if (indexFile.Exists && indexFile.PhysicalPath != null)
        {
          // The file is read and rewritten on every request with no caching, so edits to
          // index.html or the assets take effect immediately.
          string html = await File.ReadAllTextAsync(indexFile.PhysicalPath);
          html = localAssetReference.Replace(html, m =>
          {
            // Group 3 is the path relative to the web root. An asset that does not exist keeps its
            // original reference, with no version added.
            var asset = app.Environment.WebRootFileProvider.GetFileInfo(m.Groups[3].Value);
            if (!asset.Exists)
              return m.Value;
            return $"{m.Groups[1].Value}=\"{m.Groups[2].Value}{m.Groups[3].Value}?v={asset.LastModified.UtcTicks}\"";
          });

          // no-store keeps browsers from holding a copy of the page that still points at old asset
          // versions.
          ctx.Response.Headers.CacheControl = "no-store";
          ctx.Response.ContentType = "text/html; charset=utf-8";
          // HEAD gets the same headers but no body.
          if (HttpMethods.IsHead(ctx.Request.Method))
            return;

          await ctx.Response.WriteAsync(html);
          return;
        }
      }

      // Reached for every request that is not an index.html request, and also when index.html is
      // missing.
      await next();
    });

    // Maps a directory request to its default document for the static file middleware. Root
    // requests only get here when the middleware above passed them on.
    app.UseDefaultFiles();

    app.UseStaticFiles(new StaticFileOptions
    {
      OnPrepareResponse = ctx =>
      {
        // no-cache makes browsers revalidate each file before reuse. The ?v= stamps on
        // index.html's references change the URL whenever a file changes.
        ctx.Context.Response.Headers.CacheControl = "no-cache";

        // Files under /media vary by Origin, so a cached response for one origin is not reused for another.
        if (ctx.Context.Request.Path.StartsWithSegments("/media"))
          ctx.Context.Response.Headers["Vary"] = "Origin";
      }
    });

    // Login sets the Identity cookie (SignInManager -> IdentityConstants.ApplicationScheme).
    app.MapPost("/api/account/login", async (LoginRequest body, HttpContext ctx, SignInManager<IdentityUser> signInManager, UserManager<IdentityUser> userManager, LoginRateLimiter rateLimiter, ILogger<Program> logger) =>
    {
      // The remote IP is the rate-limiter key. Clients with no remote address all share the
      // "unknown" key.
      string remoteIp = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
      // The limiter is consulted first, before the body is validated or any password is checked.
      if (!rateLimiter.IsAllowed(remoteIp))
      {
        logger.LogWarning("Login rate limit exceeded from {RemoteIp}.", remoteIp);
        return Results.Json(new { success = false, message = "Too many login attempts. Please wait a minute and try again." }, statusCode: StatusCodes.Status429TooManyRequests);
      }

      if (!TryValidate(body, out var validationErrors))
        return Results.ValidationProblem(validationErrors);

      // isPersistent: false issues a session cookie, and lockoutOnFailure: true counts the failure
      // toward the lockout configured above.
      var signInResult = await signInManager.PasswordSignInAsync(body.Username ?? "", body.Password ?? "", isPersistent: false, lockoutOnFailure: true);
      // Lockout is checked before Succeeded, so a locked account is reported as locked even when
      // the password is correct.
      if (signInResult.IsLockedOut)
      {
        logger.LogWarning("Login blocked for user {Username} from {RemoteIp}: account temporarily locked out after repeated failures.",
            body.Username, remoteIp);
        return Results.Json(new { success = false, message = "Too many failed attempts. This account is temporarily locked - please try again later." }, statusCode: StatusCodes.Status429TooManyRequests);
      }
      // Unknown usernames and wrong passwords get the same 401 message.
      if (!signInResult.Succeeded)
      {
        logger.LogWarning("Login failed for user {Username} from {RemoteIp}.", body.Username, remoteIp);
        return Results.Json(new { success = false, message = "Invalid username or password." }, statusCode: StatusCodes.Status401Unauthorized);
      }

      // PasswordSignInAsync succeeded for this name, so the user exists, and the null-forgiving
      // operators below rely on that.
      IdentityUser? user = await userManager.FindByNameAsync(body.Username ?? "");
      bool isAdmin = await userManager.IsInRoleAsync(user!, "Administrator");
      bool isToolUser = await userManager.IsInRoleAsync(user!, "WebRtcToolUser");

      // Only Administrator and WebRtcToolUser have access; any other user is signed straight back out.
      if (!isAdmin && !isToolUser)
      {
        // PasswordSignInAsync has already set the auth cookie, so it must be removed explicitly.
        // Returning 403 alone would leave the user with a valid cookie.
        await ctx.SignOutAsync(IdentityConstants.ApplicationScheme);
        logger.LogWarning("Login denied for user {Username}: account has neither Administrator nor WebRtcToolUser role.",
            body.Username);
        return Results.Json(new { success = false, message = "This account does not have access to the WebRTC Invitation Manager." }, statusCode: StatusCodes.Status403Forbidden);
      }

      logger.LogInformation("User {Username} logged in (Administrator={IsAdmin}).", body.Username, isAdmin);
      // Access claims are read from the store for the response. The cookie set above carries
      // roles, not these values.
      var claims = await BuildAccessClaimsAsync(userManager, user!, isAdmin);
      return Results.Ok(new { success = true, user = claims });
    });

    app.MapPost("/api/account/logout", async (HttpContext ctx, ILogger<Program> logger) =>
    {
      // The endpoint has no authorization requirement, so an anonymous call also gets 200 and logs
      // a null name.
      logger.LogInformation("User {Username} logged out.", ctx.User.Identity?.Name);
      await ctx.SignOutAsync(IdentityConstants.ApplicationScheme);
      return Results.Ok();
    });

    app.MapGet("/api/account/me", async (HttpContext ctx, UserManager<IdentityUser> userManager) =>
    {
      // This endpoint is not behind a policy, so it checks authentication itself and answers 401
      // with a JSON body.
      if (ctx.User.Identity?.IsAuthenticated != true) return Results.Json(new { authenticated = false }, statusCode: StatusCodes.Status401Unauthorized);
      // The user is resolved from the id claim in the cookie. It comes back null if that account
      // no longer exists in the store.
      IdentityUser? user = await userManager.GetUserAsync(ctx.User);
      // Admin status comes from the role claims in the cookie, not from the store, so a role
      // change shows here only after the user signs in again.
      bool isAdmin = ctx.User.IsInRole("Administrator");
      // When the user is gone, the fallback uses the same defaults as BuildAccessClaimsAsync:
      // deviceId "all", visibility "system", and no zone or studio.
      var claims = user != null ? await BuildAccessClaimsAsync(userManager, user, isAdmin) : new { isAdmin, deviceId = "all", visibility = "system", zoneId = (string?)null, studioId = (string?)null };
      return Results.Ok(new { authenticated = true, username = ctx.User.Identity.Name, user = claims });
    });

    app.MapGet("/api/invitations/devices", (InvitationsService svc) => Results.Ok(svc.GetDevices())).RequireAuthorization("WebRtcTool");
    // Returns the QR code for the link query value as a BMP image.
    app.MapGet("/api/invitations/qrcode", (string link) => Results.Bytes(WebRtcInvitationModule.Services.Email.QRHelper.GenerateQr(link ?? ""), "image/bmp")).RequireAuthorization("WebRtcTool");

    app.MapGet("/api/invitations", async (InvitationsService svc) =>
    {
      var list = await svc.GetAllInvitationsAsync();
      return Results.Ok(list);
    }).RequireAuthorization("WebRtcTool");

    // Order: validate the body, check the studio licence, then create. A null result from the
    // service is reported as an unreachable device database.
    app.MapPost("/api/invitations", async (InvitationsService svc, InvitationDto body) =>
    {
      if (!TryValidate(body, out var v)) return Results.ValidationProblem(v);
      if (!svc.IsStudioLicensed(body.DeviceId, body.StudioId))
        return NotLicensedResult();
      var created = await svc.CreateInvitationAsync(body);
      return created != null ? Results.Ok(created) : Results.BadRequest("Unable to create invitation - device database is unreachable.");
    }).RequireAuthorization("WebRtcTool");

    // The id comes from the route, while device and studio come from the body for the licence
    // check. A null result from the service becomes 404.
    app.MapPut("/api/invitations/{id}", async (InvitationsService svc, string id, InvitationDto body) =>
    {
      if (!TryValidate(body, out var v)) return Results.ValidationProblem(v);
      if (!svc.IsStudioLicensed(body.DeviceId, body.StudioId))
        return NotLicensedResult();
      var updated = await svc.UpdateInvitationAsync(id, body);
      return updated != null ? Results.Ok(updated) : Results.NotFound();
    }).RequireAuthorization("WebRtcTool");

    // Device and studio are optional query values. They go to the licence check as given and to
    // the delete as "" when missing.
    app.MapDelete("/api/invitations/{id}", async (InvitationsService svc, string id, string? deviceId, string? studioId) =>
    {
      if (!svc.IsStudioLicensed(deviceId, studioId))
        return NotLicensedResult();
      var ok = await svc.DeleteInvitationAsync(id, deviceId ?? "", studioId ?? "");
      return ok ? Results.Ok() : Results.NotFound();
    }).RequireAuthorization("WebRtcTool");

    app.MapHub<Hubs.InvitationsHub>("/invitationsHub");

    // Anonymous, but only loopback callers are served. Anyone else gets 403 before the query
    // values are checked. A missing or non-numeric studio is rejected by parameter binding before
    // the handler runs.
    app.MapPost("/api/internal/invitations-changed", async (HttpContext ctx, InvitationsService svc, string deviceName, int studio) =>
    {
      var remote = ctx.Connection.RemoteIpAddress;
      if (remote is null || !System.Net.IPAddress.IsLoopback(remote))
        return Results.StatusCode(StatusCodes.Status403Forbidden);
      // Only a non-empty device name and a positive studio number reach the broadcast.
      if (string.IsNullOrEmpty(deviceName) || studio <= 0)
        return Results.BadRequest();

      await svc.BroadcastReloadAsync(deviceName, studio);
      return Results.Ok();
    }).AllowAnonymous();

    // Returns the stored InvitationTemplates array as it is held in config.
    app.MapGet("/api/invitation-templates", (McsConfigReader configReader) =>
      Results.Ok(configReader.GetTemplateArray("InvitationTemplates")))
      .RequireAuthorization("WebRtcTool");

    // The id is the body's string "id" if present, otherwise one generated with prefix "tpl". The
    // save happens before the broadcast, and a failed broadcast is only logged, so the client
    // still gets 200 with the saved template.
    app.MapPost("/api/invitation-templates", async (McsConfigReader configReader, System.Text.Json.JsonElement body, IHubContext<Hubs.InvitationsHub, Hubs.IInvitationsHubClient> hub, ILogger<Program> logger) =>
    {
      if (body.ValueKind != System.Text.Json.JsonValueKind.Object)
        return Results.BadRequest("Request body must be a JSON object.");
      var saved = configReader.SaveTemplate("InvitationTemplates", GetTemplateId(body, "tpl"), ToJsonObject(body));
      await TryBroadcastAsync(() => hub.Clients.All.InvitationTemplateSaved(saved), logger, "invitation-template-saved");
      return Results.Ok(saved);
    }).RequireAuthorization("WebRtcAdmin");

    // The existence check makes PUT update-only. An unknown id gets 404 instead of creating a
    // template.
    app.MapPut("/api/invitation-templates/{id}", async (McsConfigReader configReader, string id, System.Text.Json.JsonElement body, IHubContext<Hubs.InvitationsHub, Hubs.IInvitationsHubClient> hub, ILogger<Program> logger) =>
    {
      if (body.ValueKind != System.Text.Json.JsonValueKind.Object)
        return Results.BadRequest("Request body must be a JSON object.");
      if (configReader.GetTemplateById("InvitationTemplates", id) is null)
        return Results.NotFound();
      var saved = configReader.SaveTemplate("InvitationTemplates", id, ToJsonObject(body));
      await TryBroadcastAsync(() => hub.Clients.All.InvitationTemplateSaved(saved), logger, "invitation-template-saved");
      return Results.Ok(saved);
    }).RequireAuthorization("WebRtcAdmin");

    // The broadcast only happens when DeleteTemplate reports that something was removed.
    app.MapDelete("/api/invitation-templates/{id}", async (McsConfigReader configReader, string id, IHubContext<Hubs.InvitationsHub, Hubs.IInvitationsHubClient> hub, ILogger<Program> logger) =>
    {
      if (!configReader.DeleteTemplate("InvitationTemplates", id))
        return Results.NotFound();
      await TryBroadcastAsync(() => hub.Clients.All.InvitationTemplateDeleted(id), logger, "invitation-template-deleted");
      return Results.Ok();
    }).RequireAuthorization("WebRtcAdmin");

    // Read-only endpoints are open to any WebRtcTool user; every mutation endpoint requires WebRtcAdmin.
    app.MapGet("/api/email-templates", (McsConfigReader configReader) =>
      Results.Ok(configReader.GetTemplateArray("SavedEmailTemplates")))
      .RequireAuthorization("WebRtcTool");

    // Same flow as invitation templates, but against the SavedEmailTemplates section with
    // generated ids prefixed "etpl".
    app.MapPost("/api/email-templates", async (McsConfigReader configReader, System.Text.Json.JsonElement body, IHubContext<Hubs.InvitationsHub, Hubs.IInvitationsHubClient> hub, ILogger<Program> logger) =>
    {
      if (body.ValueKind != System.Text.Json.JsonValueKind.Object)
        return Results.BadRequest("Request body must be a JSON object.");
      var saved = configReader.SaveTemplate("SavedEmailTemplates", GetTemplateId(body, "etpl"), ToJsonObject(body));
      await TryBroadcastAsync(() => hub.Clients.All.EmailTemplateSaved(saved), logger, "email-template-saved");
      return Results.Ok(saved);
    }).RequireAuthorization("WebRtcAdmin");

    // Same update-only rule: the id must already exist in SavedEmailTemplates.
    app.MapPut("/api/email-templates/{id}", async (McsConfigReader configReader, string id, System.Text.Json.JsonElement body, IHubContext<Hubs.InvitationsHub, Hubs.IInvitationsHubClient> hub, ILogger<Program> logger) =>
    {
      if (body.ValueKind != System.Text.Json.JsonValueKind.Object)
        return Results.BadRequest("Request body must be a JSON object.");
      if (configReader.GetTemplateById("SavedEmailTemplates", id) is null)
        return Results.NotFound();
      var saved = configReader.SaveTemplate("SavedEmailTemplates", id, ToJsonObject(body));
      await TryBroadcastAsync(() => hub.Clients.All.EmailTemplateSaved(saved), logger, "email-template-saved");
      return Results.Ok(saved);
    }).RequireAuthorization("WebRtcAdmin");

    // Deletes from SavedEmailTemplates and notifies clients only when an entry was removed.
    app.MapDelete("/api/email-templates/{id}", async (McsConfigReader configReader, string id, IHubContext<Hubs.InvitationsHub, Hubs.IInvitationsHubClient> hub, ILogger<Program> logger) =>
    {
      if (!configReader.DeleteTemplate("SavedEmailTemplates", id))
        return Results.NotFound();
      await TryBroadcastAsync(() => hub.Clients.All.EmailTemplateDeleted(id), logger, "email-template-deleted");
      return Results.Ok();
    }).RequireAuthorization("WebRtcAdmin");

    // Signatures use the same get, save and delete helpers, against the Signatures section.
    app.MapGet("/api/email-signatures", (McsConfigReader configReader) =>
      Results.Ok(configReader.GetTemplateArray("Signatures")))
      .RequireAuthorization("WebRtcTool");

    // Generated signature ids use the prefix "sig".
    app.MapPost("/api/email-signatures", async (McsConfigReader configReader, System.Text.Json.JsonElement body, IHubContext<Hubs.InvitationsHub, Hubs.IInvitationsHubClient> hub, ILogger<Program> logger) =>
    {
      if (body.ValueKind != System.Text.Json.JsonValueKind.Object)
        return Results.BadRequest("Request body must be a JSON object.");
      var saved = configReader.SaveTemplate("Signatures", GetTemplateId(body, "sig"), ToJsonObject(body));
      await TryBroadcastAsync(() => hub.Clients.All.EmailSignatureSaved(saved), logger, "email-signature-saved");
      return Results.Ok(saved);
    }).RequireAuthorization("WebRtcAdmin");

    // PUT refuses ids that are not already in the Signatures section.
    app.MapPut("/api/email-signatures/{id}", async (McsConfigReader configReader, string id, System.Text.Json.JsonElement body, IHubContext<Hubs.InvitationsHub, Hubs.IInvitationsHubClient> hub, ILogger<Program> logger) =>
    {
      if (body.ValueKind != System.Text.Json.JsonValueKind.Object)
        return Results.BadRequest("Request body must be a JSON object.");
      if (configReader.GetTemplateById("Signatures", id) is null)
        return Results.NotFound();
      var saved = configReader.SaveTemplate("Signatures", id, ToJsonObject(body));
      await TryBroadcastAsync(() => hub.Clients.All.EmailSignatureSaved(saved), logger, "email-signature-saved");
      return Results.Ok(saved);
    }).RequireAuthorization("WebRtcAdmin");

    // Clients receive only the deleted id.
    app.MapDelete("/api/email-signatures/{id}", async (McsConfigReader configReader, string id, IHubContext<Hubs.InvitationsHub, Hubs.IInvitationsHubClient> hub, ILogger<Program> logger) =>
    {
      if (!configReader.DeleteTemplate("Signatures", id))
        return Results.NotFound();
      await TryBroadcastAsync(() => hub.Clients.All.EmailSignatureDeleted(id), logger, "email-signature-deleted");
      return Results.Ok();
    }).RequireAuthorization("WebRtcAdmin");

    // Returns the studio-to-email-template map from StudioEmailTemplateDefaults.
    app.MapGet("/api/studio-email-defaults", (McsConfigReader configReader) =>
      Results.Ok(configReader.GetObjectMap("StudioEmailTemplateDefaults")))
      .RequireAuthorization("WebRtcTool");

    // The body is not validated, and neither the studio nor the template is checked for existence.
    // Whatever TemplateId holds is stored under the route's studioId and broadcast.
    app.MapPut("/api/studio-email-defaults/{studioId}", async (McsConfigReader configReader, string studioId, StudioDefaultTemplateRequest body, IHubContext<Hubs.InvitationsHub, Hubs.IInvitationsHubClient> hub, ILogger<Program> logger) =>
    {
      configReader.SetObjectMapEntry("StudioEmailTemplateDefaults", studioId, body.TemplateId);
      await TryBroadcastAsync(() => hub.Clients.All.StudioEmailDefaultChanged(studioId, body.TemplateId), logger, "studio-email-default-changed");
      return Results.Ok();
    }).RequireAuthorization("WebRtcAdmin");

    // Returns the studio-to-invitation-template map from StudioInvitationTemplateDefaults.
    app.MapGet("/api/studio-invitation-defaults", (McsConfigReader configReader) =>
      Results.Ok(configReader.GetObjectMap("StudioInvitationTemplateDefaults")))
      .RequireAuthorization("WebRtcTool");

    // Same as the email defaults, but written to StudioInvitationTemplateDefaults and broadcast as
    // an invitation-default change.
    app.MapPut("/api/studio-invitation-defaults/{studioId}", async (McsConfigReader configReader, string studioId, StudioDefaultTemplateRequest body, IHubContext<Hubs.InvitationsHub, Hubs.IInvitationsHubClient> hub, ILogger<Program> logger) =>
    {
      configReader.SetObjectMapEntry("StudioInvitationTemplateDefaults", studioId, body.TemplateId);
      await TryBroadcastAsync(() => hub.Clients.All.StudioInvitationDefaultChanged(studioId, body.TemplateId), logger, "studio-invitation-default-changed");
      return Results.Ok();
    }).RequireAuthorization("WebRtcAdmin");

    // Blocks until the host shuts down.
    app.Run();
  }

  /// <summary>
  /// Reads the user's claims from the store and takes the first value of each WebRtc claim type.
  /// Missing deviceId defaults to "all" and missing visibility to "system", while zoneId and
  /// studioId stay null. For example, a user whose only such claim is WebRtcStudioId "3" gets
  /// deviceId "all", visibility "system", zoneId null and studioId "3".
  /// </summary>
  internal static async Task<object> BuildAccessClaimsAsync(UserManager<IdentityUser> userManager, IdentityUser user, bool isAdmin)
  {
    var claims = await userManager.GetClaimsAsync(user);
    string? deviceId = claims.FirstOrDefault(c => c.Type == "WebRtcDeviceId")?.Value;
    string? visibility = claims.FirstOrDefault(c => c.Type == "WebRtcVisibility")?.Value;
    string? zoneId = claims.FirstOrDefault(c => c.Type == "WebRtcZoneId")?.Value;
    string? studioId = claims.FirstOrDefault(c => c.Type == "WebRtcStudioId")?.Value;
    return new { isAdmin, deviceId = deviceId ?? "all", visibility = visibility ?? "system", zoneId, studioId };
  }

  /// <summary>
  /// A string "id" in the body is used as given. Any other case, including a numeric id, gets the
  /// prefix followed by the current Unix time in milliseconds.
  /// </summary>
  internal static string GetTemplateId(System.Text.Json.JsonElement body, string prefix)
  {
    return body.TryGetProperty("id", out var idElem) && idElem.ValueKind == System.Text.Json.JsonValueKind.String
        ? idElem.GetString()!
        : prefix + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
  }

  /// <summary>
  /// Re-parses the element's raw JSON into a mutable JsonObject for the config writer. Callers pass
  /// only objects, and any non-object parse result becomes an empty object.
  /// </summary>
  internal static System.Text.Json.Nodes.JsonObject ToJsonObject(System.Text.Json.JsonElement body)
  {
    return System.Text.Json.Nodes.JsonNode.Parse(body.GetRawText()) as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
  }

  /// <summary>
  /// Problem-details 403 shared by the invitation endpoints when the studio has no licence.
  /// </summary>
  internal static IResult NotLicensedResult()
  {
    return Results.Problem("The hybrid device studio has no WebRTC Invitation Manager license.", statusCode: StatusCodes.Status403Forbidden);
  }

  /// <summary>
  /// Broadcasts are best-effort: any exception is logged with the given label and swallowed, so the
  /// request that already saved its change still succeeds.
  /// </summary>
  internal static async Task TryBroadcastAsync(Func<Task> send, ILogger<Program> logger, string what)
  {
    try
    {
      await send();
    }
    catch (Exception ex)
    {
      logger.LogWarning(ex, "Failed to broadcast {What}.", what);
    }
  }

  /// <summary>
  /// Runs every DataAnnotations attribute on the model's own properties; nested objects are not
  /// validated. Messages are grouped by member name in the shape ValidationProblem expects, and
  /// results with no member go under an empty key. For example, two failures on Username give
  /// "Username": [first, second], and a null message becomes "Invalid value.".
  /// </summary>
  internal static bool TryValidate<T>(T model, out Dictionary<string, string[]> errors)
  {
    var results = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
    bool valid = System.ComponentModel.DataAnnotations.Validator.TryValidateObject(
        model!, new System.ComponentModel.DataAnnotations.ValidationContext(model!), results, validateAllProperties: true);
    errors = results
        .SelectMany(r => (r.MemberNames.Any() ? r.MemberNames : [string.Empty]).Select(m => (member: m, message: r.ErrorMessage)))
        .GroupBy(x => x.member)
        .ToDictionary(g => g.Key, g => g.Select(x => x.message ?? "Invalid value.").ToArray());
    return valid;
  }
}
