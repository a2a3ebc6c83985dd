/*
 * Shared helpers for the print agent tests. Agent launches the built agent as a child process and
 * creates temporary folders and random workstation tokens. Cups locates the PDF that cups-pdf
 * writes. Server is an HttpMessageHandler that plays the remote side of a job. It answers any path
 * ending in /claim with its lease and treats every other request as a completion, recording its
 * printed flag and echoing a completion for the job.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using JalvaRa.Shared.Devices;

namespace JalvaRa.PrintAgent.Tests;

internal static class Agent
{
    internal static string Root { get; } = FindRoot();

    internal static string Temp() => Directory.CreateTempSubdirectory("jalvara-print-").FullName;

    /// <summary>
    /// Each call yields new ids and a fresh random 32-byte secret.
    /// </summary>
    internal static PairedDeviceToken Identity() =>
        new(Guid.NewGuid(), Guid.NewGuid(), RandomNumberGenerator.GetBytes(32));

    /// <summary>Starts the built print agent as its own process, its data folder at <paramref name="home"/>.</summary>
    internal static (int Code, string Output) Run(string[] arguments, string workingDirectory, string? home = null)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "JalvaRa.PrintAgent.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // Both variables point to one folder, so the agent's data lands under home whichever it
        // reads; without home the child keeps the runner's environment.
        if (home is not null) start.Environment["HOME"] = start.Environment["XDG_DATA_HOME"] = home;
        using var process = Process.Start(start)!;
        // Reading to the end before WaitForExit keeps the child from blocking on a full output
        // pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "JalvaRa.slnx"))) directory = directory.Parent!;
        return directory.FullName;
    }
}

/// <summary>The CUPS PDF printer standing in for the label and A4 printers (set up by stubs/with-stand-ins.sh).</summary>
internal static class Cups
{
    internal const string Printer = "JalvaRa-PDF";

    /// <summary>Waits for the PDF that cups-pdf writes for the next job printed after <paramref name="since"/>.</summary>
    internal static FileInfo AwaitPdf(DateTime since)
    {
        // Uses the last 'Out ' line of the cups-pdf configuration, drops that four-character
        // prefix and expands ${HOME} to the user's profile folder.
        var folder = File.ReadLines("/etc/cups/cups-pdf.conf").Select(line => line.Trim())
            .Last(line => line.StartsWith("Out ", StringComparison.Ordinal))[4..].Trim()
            .Replace("${HOME}", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        // 150 polls 200 ms apart give about 30 seconds; zero-length files are skipped.
        for (var attempt = 0; attempt < 150; attempt++, Thread.Sleep(200))
        {
            var pdf = Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles("*.pdf").FirstOrDefault(file =>
                file.LastWriteTimeUtc >= since && file.Length > 0) : null;
            if (pdf is not null) return pdf;
        }
        throw new TimeoutException("No PDF in " + folder);
    }
}

/// <summary>Scripted server: hands out one lease and records the completions it receives.</summary>
internal sealed class Server(object lease, Guid jobId) : HttpMessageHandler
{
    internal List<bool> Printed { get; } = [];

    internal PairedPrintTransport Transport() =>
        new(new HttpClient(this) { BaseAddress = VelrinixServerAddresses.Primary });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath;
        if (path.EndsWith("/claim", StringComparison.Ordinal))
            return new(HttpStatusCode.OK) { Content = JsonContent.Create(lease, lease.GetType()) };
        // Every non-claim request must carry JSON with a boolean printed property, or parsing
        // throws and the test fails.
        using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct));
        var printed = body.RootElement.GetProperty("printed").GetBoolean();
        Printed.Add(printed);
        return new(HttpStatusCode.OK)
        {
            Content = JsonContent.Create(new
            {
                schema = path.Contains("/documents/", StringComparison.Ordinal)
                    ? "jalvara.paired-document-completion.v1" : "jalvara.paired-print-completion.v1",
                jobId,
                state = printed ? "Printed" : "Failed"
            })
        };
    }
}
