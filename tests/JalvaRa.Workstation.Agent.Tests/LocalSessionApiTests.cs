/*
 * Exercises the agent's local session API in mock mode. MockPolicy builds a policy for one tenant,
 * legal entity and certificate hash. StartMockSessionAsync walks the needed order of policy apply,
 * tenant select, certificate select and session start, with each step reusing the ids the policy
 * allowed; other test classes call both helpers. The tests cover a full session from policy to
 * end, the browser-auth endpoints before and after a policy, the health report, and the codes
 * returned for a bad schema, a missing marker, broken JSON and a query string.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace JalvaRa.Workstation.Agent.Tests;

public sealed class LocalSessionApiTests
{
    /// <summary>
    /// A 64-character hex string, the length of a SHA-256 hash; it is the only certificate the
    /// policy allows and the one every step selects.
    /// </summary>
    private const string Certificate = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    internal static readonly Guid TenantId = Guid.Parse("6d394485-bac7-4478-8ad4-167989757912");
    private static readonly Guid LegalEntityId = Guid.Parse("287effb7-1c6e-4d6c-b271-325209534a8f");

    /// <summary>
    /// The schema parameter lets a test send an otherwise valid policy under a different schema
    /// name; the issued and expiry times bracket the current time, one minute back and two hours
    /// ahead.
    /// </summary>
    internal static object MockPolicy(string schema = "velrinix.workstation-agent.policy.apply.v1") => new
    {
        schema,
        mode = "mock-only",
        minimumAgentVersion = "0.9.0",
        policyEpoch = 1,
        maximumShiftMinutes = 60,
        issuedAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1),
        expiresAtUtc = DateTimeOffset.UtcNow.AddHours(2),
        allowedTenants = new[]
        {
            new { tenantId = TenantId, legalEntityId = LegalEntityId, organisationInn = "6671000000", allowedCertificateSha256 = new[] { Certificate } },
        },
    };

    // Policy apply, tenant select, certificate select and session start; returns the session id.
    internal static async Task<string> StartMockSessionAsync(AgentProcess agent)
    {
        var applied = await agent.PostAsync("/v1/policy/apply", MockPolicy());
        Assert.Equal("POLICY_ACCEPTED", (string?)applied.Body!["resultCode"]);
        // Selects the tenant and legal entity pair that MockPolicy lists in allowedTenants.
        var tenant = await agent.PostAsync("/v1/tenant/select", new
        {
            schema = "velrinix.workstation-agent.tenant.select.v1", tenantId = TenantId, legalEntityId = LegalEntityId,
        });
        Assert.Equal("TenantSelected", (string?)tenant.Body!["phase"]);
        // The validity window runs from a day ago to 30 days ahead, so the certificate is current,
        // and the hash is the one the policy allows.
        var certificate = await agent.PostAsync("/v1/certificate/select", new
        {
            schema = "velrinix.workstation-agent.certificate.select.v1", tenantId = TenantId, certificateSha256 = Certificate,
            carrierType = "rutoken", validFromUtc = DateTimeOffset.UtcNow.AddDays(-1), validToUtc = DateTimeOffset.UtcNow.AddDays(30),
            hasPrivateKey = true, digitalSignatureEnabled = true,
        });
        Assert.Equal("CertificateSelected", (string?)certificate.Body!["phase"]);
        // 30 requested minutes stays under the policy's 60-minute maximumShiftMinutes.
        var started = await agent.PostAsync("/v1/session/start", new
        {
            schema = "velrinix.workstation-agent.session.start.v1", tenantId = TenantId, certificateSha256 = Certificate,
            requestedShiftMinutes = 30, operatorConfirmedMockSession = true,
        });
        Assert.Equal("MOCK_SESSION_STARTED", (string?)started.Body!["resultCode"]);
        return (string)started.Body["sessionId"]!;
    }

    [Fact]
    public async Task MockSessionRunsFromPolicyToSessionEnd()
    {
        await using var agent = await AgentProcess.StartAsync();
        Assert.Equal("AwaitingPolicy", (string?)(await agent.GetAsync("/v1/state"))["phase"]);

        var sessionId = await StartMockSessionAsync(agent);
        Assert.Equal(sessionId, (string?)(await agent.GetAsync("/v1/state"))["sessionId"]);

        var mods = await agent.PostAsync("/v1/chz/probes/mods-list", new
        {
            schema = "velrinix.workstation-agent.chz.probe.mods-list.v1", sessionId, tenantId = TenantId, limit = 1, page = 0,
        });
        Assert.Equal("MODS_LIST_CONTRACT_VALIDATED", (string?)mods.Body!["resultCode"]);
        // Zero upstream requests: in mock mode the probe validates the request contract without
        // contacting the True API.
        Assert.Equal(0, (int)mods.Body["upstreamRequestsSent"]!);
        var participants = await agent.PostAsync("/v1/chz/probes/participants", new
        {
            schema = "velrinix.workstation-agent.chz.probe.participants.v1", sessionId, tenantId = TenantId, inns = new[] { "6671000000" },
        });
        Assert.Equal("PARTICIPANTS_CONTRACT_VALIDATED", (string?)participants.Body!["resultCode"]);
        Assert.Equal("ParticipantsContractValidated", (string?)(await agent.GetAsync("/v1/state"))["probeStage"]);

        var ended = await agent.PostAsync("/v1/session/end", new
        {
            schema = "velrinix.workstation-agent.session.end.v1", sessionId, reason = "shift-over",
        });
        Assert.Equal("SESSION_ENDED", (string?)ended.Body!["resultCode"]);
        var state = await agent.GetAsync("/v1/state");
        Assert.Equal("SessionEnded", (string?)state["phase"]);
        // Ending the session clears sessionId from the state.
        Assert.Null(state["sessionId"]);
    }

    [Fact]
    public async Task BrowserAuthenticationContextAndOrganizationsFollowThePolicy()
    {
        await using var agent = await AgentProcess.StartAsync();
        // Before any policy is applied, the organizations call is refused with 503 and
        // POLICY_REQUIRED.
        var early = await agent.PostAsync("/v1/chz/browser-auth/organizations", "{}");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, early.Status);
        Assert.Equal("POLICY_REQUIRED", (string?)early.Body!["code"]);

        await agent.PostAsync("/v1/policy/apply", MockPolicy());
        var organizations = await agent.PostAsync("/v1/chz/browser-auth/organizations", "{}");
        // The organization list comes from the policy's organisationInn.
        Assert.Equal("6671000000", (string?)organizations.Body!["organizations"]![0]!["inn"]);
        var context = await agent.PostAsync("/v1/chz/browser-auth/context", new
        {
            schema = "velrinix.workstation-agent.chz.browser-auth.context-request.v1", tenantId = TenantId, legalEntityId = LegalEntityId,
        });
        Assert.Equal(HttpStatusCode.OK, context.Status);
        Assert.Equal(Certificate, (string?)context.Body!["allowedCertificateSha256"]![0]);
        // No certificate was selected in this test, so only the allowed list is filled.
        Assert.Null(context.Body["selectedCertificateSha256"]);
        Assert.False((bool)context.Body["productionEnabled"]!);
    }

    [Fact]
    public async Task HealthReportsTheBuildAndNoSession()
    {
        await using var agent = await AgentProcess.StartAsync();
        var health = await agent.GetAsync("/v1/health");
        // Checked on a fresh agent with no policy and no session; version 0.9.0 equals
        // MockPolicy's minimumAgentVersion.
        Assert.Equal("0.9.0", (string?)health["agentVersion"]);
        Assert.True((bool)health["trustedPolicyContractValidated"]!);
        Assert.False((bool)health["trueApiTokenPresent"]!);
    }

    [Fact]
    public async Task MistakesAreRefusedWithTheirCodes()
    {
        await using var agent = await AgentProcess.StartAsync();
        var schema = await agent.PostAsync("/v1/policy/apply", MockPolicy("velrinix.workstation-agent.policy.apply.v0"));
        Assert.Equal((HttpStatusCode.BadRequest, "SCHEMA_REJECTED"), (schema.Status, (string?)schema.Body!["code"]));
        // Only the marker differs from a valid request, so the 403 comes from its absence.
        var marker = await agent.PostAsync("/v1/policy/apply", MockPolicy(), marker: false);
        Assert.Equal((HttpStatusCode.Forbidden, "ORIGIN_REJECTED"), (marker.Status, (string?)marker.Body!["code"]));
        // Truncated JSON body; only the 400 status is checked, not a code.
        var json = await agent.PostAsync("/v1/tenant/select", "{\"schema\":");
        Assert.Equal(HttpStatusCode.BadRequest, json.Status);
        // Uses the raw client to send a query string; a GET of state that carries one is refused
        // with 400.
        using var query = await agent.Client.GetAsync("v1/state?x=1");
        Assert.Equal(HttpStatusCode.BadRequest, query.StatusCode);
    }
}
