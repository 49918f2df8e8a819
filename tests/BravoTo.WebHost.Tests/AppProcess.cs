/*
 * Starts the built web host DLL with `dotnet` in a child process, using a new temporary folder as
 * the working directory and a loopback port that was free when checked. `Start` polls the root URL
 * until any HTTP answer arrives, then hands back a client that keeps cookies and does not follow
 * redirects. `Dispose` kills the process tree and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Tests
{
    /// <summary>
    /// The web host started as its own process, as the README starts it: Program.Main with --urls, the
    /// working folder as content root (appsettings.json, config.json and the Identity database there).
    /// The version attributes it reports are read from the entry assembly, which only the real process has.
    /// </summary>
    internal sealed class AppProcess : IDisposable
    {
        private readonly Process _process;

        public HttpClient Client { get; }
        public string ContentRoot { get; }

        private AppProcess(Process process, string contentRoot, Uri baseAddress)
        {
            _process = process;
            ContentRoot = contentRoot;
            // Redirects are not followed so tests can check the redirect status and Location. The
            // cookie container keeps the login and antiforgery cookies between requests.
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true, CookieContainer = new CookieContainer() })
            {
                BaseAddress = baseAddress
            };
        }

        public static async Task<AppProcess> Start()
        {
            string contentRoot = HostRun.NewContentRoot();
            var baseAddress = new Uri($"http://127.0.0.1:{HostRun.FreeTcpPort()}");
            var startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = contentRoot,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The host DLL is expected next to the test assembly's output.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BravoTo.WebHost.dll"));
            startInfo.ArgumentList.Add("--urls");
            startInfo.ArgumentList.Add(baseAddress.ToString().TrimEnd('/'));
            var process = Process.Start(startInfo);
            // Both redirected streams are read and discarded, so a full pipe buffer cannot block
            // the child process.
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            var app = new AppProcess(process, contentRoot, baseAddress);
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try
                {
                    // Any response, redirect included, means the server is listening.
                    await app.Client.GetAsync("/");
                    return app;
                }
                catch (HttpRequestException) when (DateTime.UtcNow < deadline && !process.HasExited)
                {
                    await Task.Delay(200);
                }
            }
        }

        public void Dispose()
        {
            Client.Dispose();
            if (!_process.HasExited)
            {
                // The whole process tree is killed, and the wait of up to 10 s gives it time to
                // release the files in the folder before the delete.
                _process.Kill(entireProcessTree: true);
                _process.WaitForExit(10000);
            }
            _process.Dispose();
            // An `IOException` is ignored, so a folder still in use may be left behind.
            try { Directory.Delete(ContentRoot, recursive: true); } catch (IOException) { }
        }
    }
}
