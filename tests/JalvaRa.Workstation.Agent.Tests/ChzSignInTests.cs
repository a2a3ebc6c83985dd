/*
 * Drives the agent's browser sign-in over HTTP as its page would. The steps are: list
 * organizations, fetch a sign-in context, select a certificate, begin to get a challenge, then
 * complete with a signed copy of it. PairedHomeAsync pairs a first agent and stops it.
 * PairedWithPolicyAsync restarts an agent on that data folder with policy bootstrap on and waits
 * for the TenantSelected phase. SignedInAsync chains these with a login grant and is internal, so
 * other tests in the assembly can start from a signed-in agent.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalvaRa.Workstation.Agent.Tests;

public sealed class ChzSignInTests
{
    // An attached signature as stubs/cadesplugin_api.js makes it: the signed content and the signer's fingerprint.
    private static string StandInSignature(string certificateSha256, string challenge) =>
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new
        {
            format = "jalvara-stand-in-cades-bes",
            certificateSha256,
            content = Convert.ToBase64String(Encoding.UTF8.GetBytes(challenge)),
        }));

    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 text, always 64 characters; used for the challenge
    /// digest that the completion reports.
    /// </summary>
    private static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    // Pairs an agent and stops it; returns its data folder and organization.
    private static async Task<(string Home, Guid OrganizationId)> PairedHomeAsync()
    {
        // await using stops this agent when the method returns, so the folder it hands back
        // belongs to a stopped agent.
        await using var first = await AgentProcess.StartAsync();
        return (first.Home, await StandIn.PairAsync(first));
    }

    // Pairs an agent, then restarts it with the policy bootstrap on; returns it once its signed policy is applied.
    private static async Task<AgentProcess> PairedWithPolicyAsync(bool trueApi, JsonObject? settings = null)
    {
        var (home, _) = await PairedHomeAsync();
        settings ??= [];
        // These two flags override any values the caller set; StartAsync then also writes the port
        // into the same object.
        settings["policyBootstrapEnabled"] = true;
        settings["trueApiProductionEnabled"] = trueApi;
        var agent = await AgentProcess.StartAsync(settings, home);
        // Polls the state up to 150 times 200 ms apart and returns the agent even if
        // TenantSelected never arrives, leaving that to each test's asserts.
        for (var attempt = 0; attempt < 150 && (string?)(await agent.GetAsync("/v1/state"))["phase"] != "TenantSelected"; attempt++)
        {
            await Task.Delay(200);
        }

        return agent;
    }

    private static async Task<(HttpStatusCode Status, JsonNode? Body)> SignInAsync(
        AgentProcess agent, JsonNode context, string certificate, string? grant, bool wrongDigest = false)
    {
        var binding = new { tenantId = (Guid)context["tenantId"]!, legalEntityId = (Guid)context["legalEntityId"]! };
        // The certificate is declared valid from a day ago to 30 days ahead, with a private key
        // and signing enabled.
        var selected = await agent.PostAsync("/v1/certificate/select", new
        {
            schema = "velrinix.workstation-agent.certificate.select.v1", binding.tenantId, certificateSha256 = certificate,
            carrierType = "rutoken", validFromUtc = DateTimeOffset.UtcNow.AddDays(-1), validToUtc = DateTimeOffset.UtcNow.AddDays(30),
            hasPrivateKey = true, digitalSignatureEnabled = true,
        });
        Assert.Equal(HttpStatusCode.OK, selected.Status);
        var begun = await agent.PostAsync("/v1/chz/browser-auth/begin", new
        {
            schema = "velrinix.workstation-agent.chz.browser-auth.begin.v1", binding.tenantId, binding.legalEntityId,
            certificateSha256 = certificate, workstationLoginGrant = grant,
        });
        Assert.Equal(HttpStatusCode.OK, begun.Status);
        // wrongDigest appends "x" only before hashing, so the signed content still matches the
        // challenge while the reported digest does not.
        var challenge = (string)begun.Body!["challenge"]!;
        // The attempt id and capability from begin are passed back unchanged to tie this
        // completion to that attempt.
        return await agent.PostAsync("/v1/chz/browser-auth/complete", new
        {
            schema = "velrinix.workstation-agent.chz.browser-auth.complete.v1",
            authenticationAttemptId = (Guid)begun.Body["authenticationAttemptId"]!,
            capability = (string)begun.Body["capability"]!,
            binding.tenantId, binding.legalEntityId, certificateSha256 = certificate,
            challengeSha256 = Sha256(wrongDigest ? challenge + "x" : challenge),
            attachedSignatureBase64 = StandInSignature(certificate, challenge),
            attachedSignatureVerifiedLocally = true, attachedContentMatchesChallenge = true,
        });
    }

    // As the page does: the first organization, then its sign-in context.
    private static async Task<(JsonNode Organization, JsonNode Context)> OrganizationAndContextAsync(AgentProcess agent)
    {
        // Takes the first organization; an empty list would make the index throw.
        var organization = (await agent.PostAsync("/v1/chz/browser-auth/organizations", "{}")).Body!["organizations"]![0]!;
        return (organization, (await agent.PostAsync("/v1/chz/browser-auth/context", new
        {
            schema = "velrinix.workstation-agent.chz.browser-auth.context-request.v1",
            tenantId = (Guid)organization["tenantId"]!,
            legalEntityId = (Guid)organization["legalEntityId"]!,
        })).Body!);
    }

    // A paired agent signed in through the stand-ins with a production ЧЗ session; returns it and its organization.
    internal static async Task<(AgentProcess Agent, JsonNode Organization)> SignedInAsync(JsonObject? settings = null)
    {
        var agent = await PairedWithPolicyAsync(trueApi: true, settings);
        var (organization, context) = await OrganizationAndContextAsync(agent);
        // The fixture's second certificate is a representative's: sign-in also checks its МЧД.
        var certificate = (string)context["allowedCertificateSha256"]![1]!;
        // Only the production path requests a login grant; the local-contract test passes null
        // instead.
        var grant = (string)(await StandIn.AdminAsync("chz/login-grants", new { }))!["workstationLoginGrant"]!;
        var completed = await SignInAsync(agent, context, certificate, grant);
        Assert.Equal((HttpStatusCode.OK, "AUTH_SUCCEEDED"), (completed.Status, (string?)completed.Body!["resultCode"]));
        return (agent, organization);
    }

    [Fact]
    public async Task ThePolicyWorkerBringsAPairedAgentToProductionTenantSelected()
    {
        await using var agent = await PairedWithPolicyAsync(trueApi: false);
        var state = await agent.GetAsync("/v1/state");
        Assert.Equal(("TenantSelected", true), ((string?)state["phase"], (bool)state["productionEnabled"]!));
    }

    [Fact]
    public async Task APolicyAnswerCutOffMidBodyIsLoggedAndTheAgentKeepsRunning()
    {
        var (home, organizationId) = await PairedHomeAsync();
        // The cut-off is set before the restart, so the policy fetch made after startup already
        // meets it.
        await StandIn.AdminAsync("chz/policy/cut-off", new { organizationId });
        await using var agent = await AgentProcess.StartAsync(new JsonObject { ["policyBootstrapEnabled"] = true }, home);
        // Waits up to 100 tries 200 ms apart for the log line, then checks that health still
        // answers.
        for (var attempt = 0; attempt < 100 && !agent.Output.Contains("SIGNED_POLICY_SERVER_UNAVAILABLE"); attempt++)
        {
            await Task.Delay(200);
        }

        Assert.Contains("SIGNED_POLICY_SERVER_UNAVAILABLE", agent.Output);
        Assert.Equal("mock-only", (string?)(await agent.GetAsync("/v1/health"))["runtimeMode"]);
    }

    [Fact]
    public async Task SignInThroughTheStandInsActivatesAProductionSession()
    {
        var (agent, _) = await SignedInAsync();
        await using (agent)
        {
            // The page may load the CryptoPro extensions' scripts.
            using var page = await agent.Client.GetAsync("chz-auth/");
            // GetValues throws if the header is absent, and Single throws if it has several
            // values.
            Assert.Contains("chrome-extension://", page.Headers.GetValues("Content-Security-Policy").Single());
            var state = await agent.GetAsync("/v1/state");
            Assert.Equal(("SessionActive", true), ((string?)state["phase"], (bool)state["productionEnabled"]!));
            Assert.True((bool)(await agent.GetAsync("/v1/health"))["trueApiTokenPresent"]!);
        }
    }

    [Fact]
    public async Task TheLocalContractOnlySignInRefusesAWrongChallengeDigest()
    {
        await using var agent = await AgentProcess.StartAsync();
        // A policy is applied directly instead of pairing, so this agent runs without a production
        // session or grant.
        Assert.Equal(HttpStatusCode.OK, (await agent.PostAsync("/v1/policy/apply", LocalSessionApiTests.MockPolicy())).Status);
        var (_, context) = await OrganizationAndContextAsync(agent);
        var certificate = (string)context["allowedCertificateSha256"]![0]!;

        // Each SignInAsync call runs select and begin again, so the later successful attempt gets
        // its own fresh challenge.
        var wrong = await SignInAsync(agent, context, certificate, null, wrongDigest: true);
        Assert.Equal((HttpStatusCode.Forbidden, "BROWSER_AUTHENTICATION_CHALLENGE_MISMATCH"), (wrong.Status, (string?)wrong.Body!["code"]));
        var completed = await SignInAsync(agent, context, certificate, null);
        Assert.Equal("SIGNATURE_CONTRACT_ACCEPTED_NO_TRUE_API_CALL", (string?)completed.Body!["resultCode"]);
        Assert.Equal(0, (int)completed.Body["upstreamRequestsSent"]!);
    }
}
