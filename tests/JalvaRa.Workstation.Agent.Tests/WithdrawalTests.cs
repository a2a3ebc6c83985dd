/*
 * Tests the agent's withdrawal and place endpoints with the place directory and document
 * submission turned on. Without a CHZ sign-in every such call is refused. Once signed in, a place
 * registered at the True API test server appears in the directory. A document challenge built from
 * the withdrawal context is refused when its revision is altered and accepted when sent unchanged,
 * and its state is polled on the server until accepted.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace JalvaRa.Workstation.Agent.Tests;

public sealed class WithdrawalTests
{
    private static JsonObject Enabled() => new() { ["placeDirectoryEnabled"] = true, ["documentSubmissionEnabled"] = true };

    [Fact]
    public async Task WithoutASessionEveryWithdrawalCallAsksForTheChzSignIn()
    {
        await using var agent = await AgentProcess.StartAsync(Enabled());
        await StandIn.PairAsync(agent);
        using var page = await agent.Client.GetAsync("withdrawals/");
        Assert.Contains("chrome-extension://", page.Headers.GetValues("Content-Security-Policy").Single());
        foreach (var path in new[] { "/v1/withdrawals/context", "/v1/withdrawals/places", "/v1/places/context", "/v1/places/directory" })
        {
            var refused = await agent.PostAsync(path, "{}");
            Assert.Equal((HttpStatusCode.Conflict, "WITHDRAWAL_CHZ_AUTH_REQUIRED"), (refused.Status, (string?)refused.Body!["code"]));
        }
    }

    [Fact]
    public async Task PlacesAndAWithdrawalSubmittedRefusedAndReadBack()
    {
        var (agent, organization) = await ChzSignInTests.SignedInAsync(Enabled());
        await using var _ = agent;
        var inn = (string)organization["inn"]!;
        var context = (await agent.PostAsync("/v1/withdrawals/context", "{}")).Body!;

        var fiasId = Guid.NewGuid();
        using var trueApi = new HttpClient { BaseAddress = new Uri("https://markirovka.crpt.ru/") };
        (await trueApi.PostAsJsonAsync("admin/true-api/places", new { inn, kpp = "667101001", fiasId, address = "Екатеринбург, ул. Ленина, 1" }))
            .EnsureSuccessStatusCode();
        var directory = await agent.PostAsync("/v1/places/directory", "{}");
        Assert.Equal(fiasId.ToString(), (string?)directory.Body!["results"]![0]!["fiasId"]);

        // The challenge is composed on the server from the agent's own context: its tenant, its
        // device, its legal entity as owner and its certificate hash.
        var challenge = (await StandIn.AdminAsync("withdrawals/challenge", new
        {
            tenantId = (string?)context["tenantId"], deviceId = (string?)context["deviceId"], ownerId = (string?)context["legalEntityId"],
            ownerInn = inn, kpp = "667101001", fiasId, certificateSha256 = (string?)context["certificateSha256"],
            codes = new[] { "0104600000000000215abcdefghijklm" }
        }))!.AsObject();
        // DeepClone leaves challenge untouched, so the stale copy differs only in revision and the
        // original can still be submitted afterwards.
        var stale = challenge.DeepClone();
        stale["revision"] = 2;
        var refused = await agent.PostAsync("/v1/withdrawals/submit", stale.ToJsonString());
        Assert.Equal((HttpStatusCode.Conflict, "WITHDRAWAL_COMPOSITION_NOT_CURRENT"), (refused.Status, (string?)refused.Body!["code"]));

        var submitted = await agent.PostAsync("/v1/withdrawals/submit", challenge.ToJsonString());
        Assert.Equal("processing", (string?)submitted.Body!["status"]);
        string? state = null;
        // Up to 80 one-second waits for the document to reach accepted.
        for (var wait = 0; wait < 80 && state != "accepted"; wait++)
        {
            await Task.Delay(1000);
            state = (string?)(await StandIn.AdminAsync("withdrawals/document", new { documentId = (string?)challenge["documentId"] }))!["state"];
        }
        Assert.Equal("accepted", state);
    }
}
