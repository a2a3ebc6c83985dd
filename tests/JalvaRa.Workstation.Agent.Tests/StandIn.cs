using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace JalvaRa.Workstation.Agent.Tests;

// Feeds the stand-in server (stubs/) through its admin endpoints, as an operator on the portal would.
internal static class StandIn
{
    /// <summary>
    /// One client is shared by every test and never disposed.
    /// </summary>
    private static readonly HttpClient Client = new() { BaseAddress = new Uri("https://primary.server.example/") };

    internal static async Task<JsonNode?> AdminAsync(string path, object body)
    {
        using var response = await Client.PostAsJsonAsync("admin/" + path, body);
        // A failed admin call throws here, so the test fails at the setup step.
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        // An empty response gives null, because JsonNode.Parse throws on empty text.
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    // Pairs the started agent: start, approve the code on the stand-in, poll until connected.
    internal static async Task<Guid> PairAsync(AgentProcess agent, int capabilities = 3)
    {
        // A new organization per pairing keeps tests from colliding on the server.
        var organizationId = Guid.NewGuid();
        var started = await agent.PostAsync("/v1/device-pairing/start", new { capabilities });
        Assert.Equal("pending", (string?)started.Body!["state"]);
        await AdminAsync("pairing/approve", new { code = (string?)started.Body["code"], organizationId, capabilities });
        // A single poll after approval must already report connected. There is no retry.
        var polled = await agent.PostAsync("/v1/device-pairing/poll", "{}");
        Assert.Equal("connected", (string?)polled.Body!["state"]);
        return organizationId;
    }
}
