/*
 * Drives the agent's background verification worker end to end. A signed-in agent with the worker
 * on polls every 2 seconds for queued marking-code jobs. Two codes are queued, one declared valid
 * and one invalid at the True API test server, and their job states are polled until both complete
 * with the expected outcomes. The health counters must then show the leases and completion
 * requests behind them.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace JalvaRa.Workstation.Agent.Tests;

public sealed class ChzVerificationTests
{
    /// <summary>
    /// Builds an 85-byte code in the layout MockVerificationTests spells out, with a 13-character
    /// serial made of one repeated character, so 'A' and 'B' give two distinct codes.
    /// </summary>
    private static string Code(char serial) =>
        "0104601234567893" + "21" + new string(serial, 13) + "\u001d91EE10" + "\u001d92" + new string('A', 44);

    // Queues a code on the stand-in server after stating at the True API stand-in whether it is valid.
    private static async Task<string> EnqueueAsync(HttpClient trueApi, Guid legalEntityId, string code, bool valid)
    {
        (await trueApi.PostAsJsonAsync("admin/true-api/codes", new { code, valid })).EnsureSuccessStatusCode();
        var queued = await StandIn.AdminAsync("chz/jobs", new { legalEntityId, gtin = "04601234567893", markingCode = code });
        return (string)queued!["verificationId"]!;
    }

    [Fact]
    public async Task QueuedCodesAreClaimedCheckedAndCompleted()
    {
        var (agent, organization) = await ChzSignInTests.SignedInAsync(
            new JsonObject { ["verificationWorkerEnabled"] = true, ["verificationPollSeconds"] = 2 });
        await using var _ = agent;
        var legalEntityId = (Guid)organization["legalEntityId"]!;
        using var trueApi = new HttpClient { BaseAddress = new Uri("https://markirovka.crpt.ru/") };
        var verified = await EnqueueAsync(trueApi, legalEntityId, Code('A'), valid: true);
        var rejected = await EnqueueAsync(trueApi, legalEntityId, Code('B'), valid: false);

        JsonNode? first = null, second = null;
        // Up to 60 rounds of 500 ms, about 30 seconds; a null node does not count as completed, so
        // the loop runs at least once.
        for (var attempt = 0; attempt < 60 && ((string?)first?["state"] != "completed" || (string?)second?["state"] != "completed"); attempt++)
        {
            await Task.Delay(500);
            first = await StandIn.AdminAsync("chz/jobs/state", new { verificationId = verified });
            second = await StandIn.AdminAsync("chz/jobs/state", new { verificationId = rejected });
        }

        Assert.Equal(("completed", "verified"), ((string?)first!["state"], (string?)first["outcome"]));
        Assert.Equal(("completed", "rejected"), ((string?)second!["state"], (string?)second["outcome"]));
        var health = await agent.GetAsync("/v1/health");
        Assert.True((int)health["leasesReceived"]! >= 2);
        Assert.True((int)health["completionRequestsSent"]! >= 2);
    }
}
