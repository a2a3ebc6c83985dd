// Stand-in for the VELRINIX backend's ЧЗ agent endpoints (https://primary.server.example/): the signed workstation
// policy (/api/v1/devices/chz/policy for a paired device, /api/v1/chz-agent/policy for a device-token file), signer
// admission (/api/v1/devices/chz/signer-admission, /api/v1/chz-agent/signer-admission), and the portal that hands
// a workstation login grant to the framed /chz-auth/ page (/admin/chz/login-grants); /admin/chz/policy/cut-off makes the
// next policy answer for one organization's device break off in the middle of its body, as a reset connection does.
// The policy allows the fixture's organisation and certificates (ChzCertificateFixture); its tenant is the paired
// device's organization, or the fixture's tenant for a device-token file. The envelope is signed with HMAC-SHA256
// keyed by the caller's bearer token. Admission checks that the signature covers the challenge by an allowed
// certificate, under a login grant the portal issued, a recheck ticket it issued, or a scheduled shift's revision.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static JalvaRa.StandIn.Body;

namespace JalvaRa.StandIn;

internal sealed class VelrinixChzAgent(VelrinixPairing pairing, ChzCertificateFixture fixture)
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> grants = new();
    private readonly ConcurrentDictionary<string, string> tickets = new();
    private readonly ConcurrentDictionary<Guid, byte> cutOff = new();

    internal void Map(RouteGroupBuilder velrinix)
    {
        velrinix.MapPost("/api/v1/devices/chz/policy", (HttpRequest http, JsonElement body) =>
            pairing.Device(http) is { } device
                ? Text(body, "workstationId") == $"paired-{device.DeviceId:N}"
                    ? cutOff.TryRemove(device.OrganizationId, out _) ? new CutOffResult() : Policy(http, body, device.OrganizationId)
                    : Error(403, "WORKSTATION_MISMATCH")
                : Error(401, "DEVICE_NOT_PAIRED"));
        velrinix.MapPost("/api/v1/chz-agent/policy", (HttpRequest http, JsonElement body) =>
            Bearer(http) is not null ? Policy(http, body, fixture.Organization.TenantId) : Error(401, "CHZ_AGENT_UNAUTHORIZED"));
        velrinix.MapPost("/api/v1/devices/chz/signer-admission", (HttpRequest http, JsonElement body) =>
            pairing.Device(http) is { } device ? Admission(body, device.OrganizationId) : Error(401, "DEVICE_NOT_PAIRED"));
        velrinix.MapPost("/api/v1/chz-agent/signer-admission", (HttpRequest http, JsonElement body) =>
            Bearer(http) is not null ? Admission(body, fixture.Organization.TenantId) : Error(401, "CHZ_AGENT_UNAUTHORIZED"));
        // { organizationId }: the next policy answer for that organization's device stops in the middle of its body.
        velrinix.MapPost("/admin/chz/policy/cut-off", (JsonElement body) =>
            Guid.TryParse(Text(body, "organizationId"), out Guid organization) && cutOff.TryAdd(organization, 0)
                ? Results.NoContent() : Error(400, "ORGANIZATION_INVALID"));
        velrinix.MapPost("/admin/chz/login-grants", () =>
        {
            string grant = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            grants[grant] = DateTimeOffset.UtcNow.AddMinutes(10);
            return Results.Json(new { workstationLoginGrant = grant });
        });
    }

    // { workstationId, agentVersion } -> the signed policy envelope
    private IResult Policy(HttpRequest http, JsonElement body, Guid tenantId)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = "velrinix.workstation-agent.policy.apply.v2",
            mode = "production",
            workstationId = Text(body, "workstationId"),
            minimumAgentVersion = "0.9.0",
            policyEpoch = now.ToUnixTimeMilliseconds(),
            maximumShiftMinutes = 540,
            issuedAtUtc = now,
            expiresAtUtc = now.AddHours(9),
            allowedTenants = new[]
            {
                new
                {
                    tenantId, fixture.Organization.LegalEntityId, fixture.Organization.OrganisationInn,
                    allowedCertificateSha256 = fixture.Certificates.Select(c => c.Sha256).ToArray()
                }
            }
        }, JsonSerializerOptions.Web);
        return Results.Json(new
        {
            schema = "jalvara.chz-agent-policy-envelope.v1",
            payloadBase64 = Convert.ToBase64String(payload),
            signatureBase64 = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Bearer(http)!), payload)),
            deviceTokenExposed = false,
            signingKeyExposed = false
        });
    }

    // { requestId, tenantId, legalEntityId, organisationInn, certificateSha256, challenge, signature,
    //   workstationLoginGrant?, signerRecheckTicket?, scheduleRevision? } -> the admitted signer
    private IResult Admission(JsonElement body, Guid tenantId)
    {
        ChzOrganization organization = fixture.Organization;
        ChzCertificate? signer = fixture.Signer(Text(body, "signature"), Text(body, "challenge") ?? "");
        string? certificate = Text(body, "certificateSha256")?.ToLowerInvariant();
        if (Text(body, "tenantId") != tenantId.ToString("D") || Text(body, "legalEntityId") != organization.LegalEntityId.ToString("D") ||
            Text(body, "organisationInn") != organization.OrganisationInn || signer is null || signer.Sha256 != certificate)
            return Error(403, "CHZ_SIGNER_NOT_ADMITTED");
        DateTimeOffset now = DateTimeOffset.UtcNow;
        bool scheduled = body.TryGetProperty("scheduleRevision", out JsonElement revision) && revision.ValueKind == JsonValueKind.Number;
        bool granted = Text(body, "workstationLoginGrant") is { } grant && grants.TryGetValue(grant, out DateTimeOffset until) && until > now;
        bool rechecked = Text(body, "signerRecheckTicket") is { } old && tickets.TryGetValue(old, out string? owner) && owner == certificate;
        if (!scheduled && !granted && !rechecked)
            return Error(403, "WORKSTATION_LOGIN_GRANT_REQUIRED");
        string ticket = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        tickets[ticket] = certificate!;
        return Results.Json(new
        {
            schemaVersion = "jalvara.agent-signer-admission.v1",
            requestId = Text(body, "requestId"),
            tenantId,
            organization.LegalEntityId,
            certificateSha256 = certificate,
            signer.RequiresMchd,
            validUntilUtc = signer.ValidTo < now.AddHours(10) ? signer.ValidTo : now.AddHours(10),
            signerRecheckTicket = ticket,
            scheduleValidUntilUtc = scheduled ? now.AddSeconds(20) : (DateTimeOffset?)null
        }, JsonSerializerOptions.Web);
    }

    // Headers and the start of a JSON body, then the connection is reset.
    private sealed class CutOffResult : IResult
    {
        public async Task ExecuteAsync(HttpContext http)
        {
            http.Response.ContentType = "application/json";
            await http.Response.WriteAsync("{\"schema\":");
            await http.Response.Body.FlushAsync();
            http.Abort();
        }
    }

    private static string? Bearer(HttpRequest http) =>
        http.Headers.Authorization.ToString() is { Length: > 7 } value && value.StartsWith("Bearer ", StringComparison.Ordinal)
            ? value["Bearer ".Length..] : null;
}
