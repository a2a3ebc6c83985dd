/*
 * Runs a fixed sequence of in-process security checks and returns how many passed, throwing on the
 * first one that fails. It covers worker path and argument matching, reading a print-anchor
 * settings file written to a temporary directory, the page's stylesheet link, the loopback
 * middleware's framing headers, its blocking of cross-site API calls, and its mapping of
 * exceptions to error codes. Each middleware check builds a fresh loopback context through Context
 * and a new middleware whose next delegate only records that it was reached. The checks share
 * nothing but the counter.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using JalvaRa.Workstation.Agent.Services;
using Microsoft.AspNetCore.Http;

namespace JalvaRa.Workstation.Agent.Security;

internal static class PlaceBridgeSecuritySelfTest
{
    internal static async Task<int> RunAsync()
    {
        // Each passed Require adds to checks, so the returned total is one higher on Windows,
        // where one extra check runs.
        int checks = 0;
        // The expected worker executable is resolved from the app base directory, one level up,
        // under print-agent/app. GetFullPath removes the "..", so the comparisons use an absolute
        // path.
        string helper = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..",
            "print-agent", "app", "JalvaRa.PrintAgent.exe"));
        // MatchesWorker must accept the exact path with the paired-worker argument. It must reject
        // a different argument, a same-named file in another directory, and a bare file name.
        Require(LocalWorkplaceStatus.MatchesWorker(helper, "--paired-worker", helper));
        checks++;
        Require(!LocalWorkplaceStatus.MatchesWorker(helper, "--warehouse-worker", helper));
        checks++;
        Require(!LocalWorkplaceStatus.MatchesWorker(
            Path.Combine(Path.GetDirectoryName(helper)!, "old", "JalvaRa.PrintAgent.exe"),
            "--paired-worker", helper));
        checks++;
        Require(!LocalWorkplaceStatus.MatchesWorker("JalvaRa.PrintAgent.exe", "--paired-worker", helper));
        checks++;
        if (OperatingSystem.IsWindows())
        {
            // The name is made unique with a new GUID, so it cannot match anything, and reading it
            // must give null.
            Require(LocalWorkplaceStatus.ReadWorkerCurrent(
                "JalvaRa self-test missing task " + Guid.NewGuid().ToString("N")) is null);
            checks++;
        }
        // The finally block deletes this directory even when a Require inside the loop throws.
        string directory = Directory.CreateTempSubdirectory("velrinix-print-anchor-").FullName;
        try
        {
            Guid device = Guid.NewGuid();
            Guid previous = Guid.NewGuid();
            Guid slot = Guid.NewGuid();
            string file = Path.Combine(directory, "paired-settings.json");
            // Four cases for ReadPrintAnchor: schema v1 with no document printer and v2 with one
            // must give an anchor, while schema v3, or v2 with enabled set to false, must give
            // null.
            foreach ((string schema, bool valid, string? dialog, bool expected) in new[]
                     {
                         ("jalvara.paired-print-settings.v1", true, null, true),
                         ("jalvara.paired-print-settings.v2", true, "Synthetic A4", true),
                         ("jalvara.paired-print-settings.v3", true, "Synthetic A4", false),
                         ("jalvara.paired-print-settings.v2", false, "Synthetic A4", false)
                     })
            {
                File.WriteAllText(file, JsonSerializer.Serialize(new
                {
                    schema,
                    enabled = valid,
                    owner = device,
                    account = previous,
                    printer = "Synthetic labels",
                    warehouse = slot,
                    documentPrinter = dialog
                }));
                LocalWorkplaceStatus.PrintAnchor? actual =
                    LocalWorkplaceStatus.ReadPrintAnchor(file);
                // A match is checked with == against a new PrintAnchor built from the owner,
                // account and warehouse values. The printer fields are not part of it.
                Require(expected
                    ? actual == new LocalWorkplaceStatus.PrintAnchor(device, previous, slot)
                    : actual is null);
                checks++;
            }
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
        string html = await File.ReadAllTextAsync(Path.Combine(
            AppContext.BaseDirectory, "wwwroot", "chz-auth", "index.html"));
        // The page must link ./styles.css with no query string.
        Require(html.Contains("href=\"./styles.css\"", StringComparison.Ordinal) &&
                !html.Contains("styles.css?", StringComparison.Ordinal));
        checks++;
        // A GET for the stylesheet must pass through to next and keep status 200, which is the
        // DefaultHttpContext default.
        DefaultHttpContext style = Context("/chz-auth/styles.css");
        bool styleReached = false;
        await new LoopbackSecurityMiddleware(_ =>
        {
            styleReached = true;
            return Task.CompletedTask;
        }, new LoopbackSecurityOptions { Port = 18765 }).InvokeAsync(style);
        Require(styleReached && style.Response.StatusCode == StatusCodes.Status200OK);
        checks++;
        foreach (string path in new[]
                 {
                     "/places/", "/places/index.html", "/places/app.js", "/withdrawals/",
                     "/chz-auth/", "/pairing/", "/workplace/", "/workplace/app.js"
                 })
        {
            DefaultHttpContext context = Context(path);
            bool reached = false;
            await new LoopbackSecurityMiddleware(_ =>
            {
                reached = true;
                return Task.CompletedTask;
            }, new LoopbackSecurityOptions { Port = 18765 }).InvokeAsync(context);
            // Paths under /places/, /withdrawals/, /chz-auth/ and /workplace/ must get a CSP
            // frame-ancestors list with the two portal origins and no X-Frame-Options header.
            // /pairing/ must get frame-ancestors 'none' and X-Frame-Options DENY. This adds two
            // checks per path.
            bool authorised = path.StartsWith("/places/", StringComparison.Ordinal) ||
                              path.StartsWith("/withdrawals/", StringComparison.Ordinal)
                              || path.StartsWith("/chz-auth/", StringComparison.Ordinal)
                              || path.StartsWith("/workplace/", StringComparison.Ordinal);
            Require(reached && context.Response.Headers.ContentSecurityPolicy.ToString().Contains(
                authorised
                    ? "frame-ancestors https://portal-a.example https://portal-b.example"
                    : "frame-ancestors 'none'",
                StringComparison.Ordinal));
            Require(authorised
                ? !context.Response.Headers.ContainsKey("X-Frame-Options")
                : context.Response.Headers.XFrameOptions == "DENY");
            checks += 2;
        }
        // Each API path is posted twice. First it is posted from the loopback origin as
        // same-origin, with a JSON body of length 2 and the agent request header, and it must
        // reach next. Then it is posted from a portal origin marked cross-site, and it must stop
        // with 403 and no Access-Control-Allow-Origin header.
        foreach (string path in new[]
                 {
                     "/v1/places/context", "/v1/places/directory", "/v1/withdrawals/context",
                     "/v1/withdrawals/places", "/v1/withdrawals/submit", "/v1/workplace/status",
                     "/v1/workplace/binding", "/v1/workplace/confirm", "/v1/workplace/wake-print"
                 })
        {
            DefaultHttpContext context = Context(path);
            context.Request.Method = HttpMethods.Post;
            context.Request.ContentType = "application/json";
            context.Request.ContentLength = 2;
            context.Request.Headers.Origin = "http://127.0.0.1:18765";
            context.Request.Headers["Sec-Fetch-Site"] = "same-origin";
            context.Request.Headers["X-VELRINIX-Agent-Request"] = "1";
            bool localReached = false;
            await new LoopbackSecurityMiddleware(_ =>
            {
                localReached = true;
                return Task.CompletedTask;
            }, new LoopbackSecurityOptions { Port = 18765 }).InvokeAsync(context);
            Require(localReached);
            checks++;
            // A fresh context keeps the headers and response of the first request out of the
            // second.
            context = Context(path);
            context.Request.Method = HttpMethods.Post;
            context.Request.ContentType = "application/json";
            context.Request.ContentLength = 2;
            context.Request.Headers.Origin = "https://portal-b.example";
            context.Request.Headers["Sec-Fetch-Site"] = "cross-site";
            context.Request.Headers["X-VELRINIX-Agent-Request"] = "1";
            bool reached = false;
            await new LoopbackSecurityMiddleware(_ =>
            {
                reached = true;
                return Task.CompletedTask;
            }, new LoopbackSecurityOptions { Port = 18765 }).InvokeAsync(context);
            Require(!reached && context.Response.StatusCode == StatusCodes.Status403Forbidden &&
                    !context.Response.Headers.ContainsKey("Access-Control-Allow-Origin"));
            checks++;
        }
        // The next delegate throws each of these in turn. The test expects the middleware to write
        // JSON with a code property: the PolicyBootstrapException code, or the authority-check
        // vault code, passed as is, and any other vault code replaced by INTERNAL_ERROR.
        Exception[] failures =
        [
            new TrueApiSessionVaultException("CHZ_SESSION_AUTHORITY_CHECK_REQUIRED"),
            new PolicyBootstrapException("DEVICE_NOT_PAIRED"),
            new TrueApiSessionVaultException("synthetic-private-detail")
        ];
        foreach (Exception failure in failures)
        {
            DefaultHttpContext context = Context("/v1/withdrawals/context");
            context.Request.Method = HttpMethods.Post;
            context.Request.ContentType = "application/json";
            context.Request.ContentLength = 2;
            context.Request.Headers.Origin = "http://127.0.0.1:18765";
            context.Request.Headers["Sec-Fetch-Site"] = "same-origin";
            context.Request.Headers["X-VELRINIX-Agent-Request"] = "1";
            await new LoopbackSecurityMiddleware(
                _ => throw failure,
                new LoopbackSecurityOptions { Port = 18765 }).InvokeAsync(context);
            // The middleware wrote into the MemoryStream set by Context, so it is rewound before
            // parsing.
            context.Response.Body.Position = 0;
            using var document = await JsonDocument.ParseAsync(context.Response.Body);
            JsonElement code = document.RootElement.GetProperty("code");
            string? error = code.GetString();
            string expected = failure is PolicyBootstrapException ? "DEVICE_NOT_PAIRED" :
                failure is TrueApiSessionVaultException typed &&
                typed.Code == "CHZ_SESSION_AUTHORITY_CHECK_REQUIRED"
                    ? "CHZ_SESSION_AUTHORITY_CHECK_REQUIRED" : "INTERNAL_ERROR";
            Require(error == expected);
            // Passed-through codes must come with status 409 and INTERNAL_ERROR with status 500.
            Require(context.Response.StatusCode == (error == "INTERNAL_ERROR"
                ? StatusCodes.Status500InternalServerError
                : StatusCodes.Status409Conflict));
            checks += 2;
        }
        return checks;
    }

    private static DefaultHttpContext Context(string path)
    {
        var context = new DefaultHttpContext();
        context.Connection.LocalIpAddress = IPAddress.Loopback;
        context.Connection.RemoteIpAddress = IPAddress.Loopback;
        context.Request.Host = new HostString("127.0.0.1", 18765);
        context.Request.Method = HttpMethods.Get;
        context.Request.Path = path;
        context.Response.Body = new MemoryStream();
        return context;
    }
    /// <summary>
    /// The fixed message means the first failed check ends the run with an exception, and no count
    /// is returned.
    /// </summary>
    private static void Require(bool valid)
    {
        if (!valid) throw new InvalidOperationException("PLACE_BRIDGE_SECURITY_SELF_TEST_FAILED");
    }
}
