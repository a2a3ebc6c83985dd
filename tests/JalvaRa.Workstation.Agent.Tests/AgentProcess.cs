/*
 * Runs the workstation agent as a child dotnet process for integration tests and gives them an
 * HTTP client aimed at it. StartAsync picks a free loopback port, writes it into the settings file
 * in a fresh data folder, and launches the agent with HOME and XDG_DATA_HOME pointing there. It
 * then polls v1/health until the agent answers 200. Standard output and error go into one buffer
 * under a lock and are read through Output. PostAsync and GetAsync send Origin and Sec-Fetch-Site
 * headers naming the agent's own origin, and DisposeAsync kills the whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalvaRa.Workstation.Agent.Tests;

// The agent started by its own entry point on a free loopback port, its data folder in a temporary folder.
internal sealed class AgentProcess : IAsyncDisposable
{
    private readonly Process process;
    /// <summary>
    /// Written by two event handlers on background threads and read by Output, so every access
    /// locks on the builder itself.
    /// </summary>
    private readonly StringBuilder output = new();

    private AgentProcess(Process process, string home, int port)
    {
        this.process = process;
        Home = home;
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        Origin = $"http://127.0.0.1:{port}";
    }

    internal string Home { get; }

    internal HttpClient Client { get; }

    internal string Origin { get; }

    // What the agent has logged so far.
    internal string Output
    {
        get
        {
            lock (output)
            {
                return output.ToString();
            }
        }
    }

    internal static async Task<AgentProcess> StartAsync(JsonObject? settings = null, string? home = null)
    {
        home ??= Directory.CreateTempSubdirectory("jalvara-agent-").FullName;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS choose a free port; the listener is stopped at once so the agent can
        // bind that port itself.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The caller's settings are kept and changed in place, but port is always overwritten.
        settings ??= [];
        settings["port"] = port;
        var folder = Path.Combine(home, "JalvaRa", "WorkstationAgent");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "agent-settings.json"), settings.ToJsonString());

        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = RepositoryRoot,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "JalvaRa.Workstation.Agent.dll"));
        start.Environment["XDG_DATA_HOME"] = home;
        start.Environment["HOME"] = home;
        var agent = new AgentProcess(Process.Start(start)!, home, port);
        // Handlers are attached before reading begins; at end of stream Data is null and only a
        // newline is appended.
        agent.process.OutputDataReceived += (_, line) => { lock (agent.output) { agent.output.AppendLine(line.Data); } };
        agent.process.ErrorDataReceived += (_, line) => { lock (agent.output) { agent.output.AppendLine(line.Data); } };
        agent.process.BeginOutputReadLine();
        agent.process.BeginErrorReadLine();
        // Up to 150 tries 200 ms apart; refused connections during startup are swallowed, and an
        // exited process ends the wait early.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            try
            {
                using var health = await agent.Client.GetAsync("v1/health");
                if (health.StatusCode == HttpStatusCode.OK)
                {
                    return agent;
                }
            }
            catch (HttpRequestException)
            {
            }

            if (agent.process.HasExited)
            {
                break;
            }

            await Task.Delay(200);
        }

        // A failed start kills the process and disposes the client before throwing.
        await agent.DisposeAsync();
        throw new InvalidOperationException("The agent did not start.");
    }

    internal static string RepositoryRoot
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "JalvaRa.slnx")))
            {
                directory = directory.Parent!;
            }

            return directory.FullName;
        }
    }

    internal async Task<(HttpStatusCode Status, JsonNode? Body)> PostAsync(string path, object body, bool marker = true)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path.TrimStart('/'))
        {
            Content = new StringContent(body as string ?? JsonSerializer.Serialize(body, JsonSerializerOptions.Web), Encoding.UTF8),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.Add("Origin", Origin);
        request.Headers.Add("Sec-Fetch-Site", "same-origin");
        // Passing marker as false leaves this header out, so a test can check how the agent treats
        // such a request.
        if (marker)
        {
            request.Headers.Add("X-VELRINIX-Agent-Request", "1");
        }

        using var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body yields null instead of a parse error.
        return (response.StatusCode, text.Length == 0 ? null : JsonNode.Parse(text));
    }

    internal async Task<JsonNode> GetAsync(string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path.TrimStart('/'));
        request.Headers.Add("Origin", Origin);
        request.Headers.Add("Sec-Fetch-Site", "same-origin");
        request.Headers.Add("X-VELRINIX-Agent-Request", "1");
        using var response = await Client.SendAsync(request);
        // Unlike PostAsync, a failing status throws here instead of being returned.
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    public async ValueTask DisposeAsync()
    {
        if (!process.HasExited)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }

        process.Dispose();
        Client.Dispose();
    }
}
