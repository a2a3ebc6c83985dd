// Stand-in for the VELRINIX backend's device pairing (https://primary.server.example/api/v1/devices/...)
// and for the portal page where an operator approves a pairing code (/admin/pairing/approve).
// A device sends SHA-256 hashes of a credential and a proof; it is told a code; an operator approves
// the code for an organization and capabilities; the device's poll reveals the proof and learns its
// device id (the requestId), organization and capabilities; later it shows its credential.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using static JalvaRa.StandIn.Body;

namespace JalvaRa.StandIn;

internal sealed class VelrinixPairing
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    private readonly ConcurrentDictionary<Guid, Request> requests = new();

    private sealed class Request
    {
        internal required Guid RequestId { get; init; }
        internal required string Code { get; init; }
        internal required string CredentialHash { get; init; }
        internal required string ProofHash { get; init; }
        internal required int Capabilities { get; init; }
        internal required DateTimeOffset ExpiresAt { get; init; }
        internal Guid? OrganizationId { get; set; }
        internal int GrantedCapabilities { get; set; }
    }

    internal void Map(RouteGroupBuilder velrinix)
    {
        var devices = velrinix.MapGroup("/api/v1/devices").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers["X-VELRINIX-Request"] == "1"
                ? await next(context)
                : Error(400, "VELRINIX_REQUEST_HEADER_REQUIRED"));
        devices.MapPost("/pairing/start", Start);
        devices.MapPost("/pairing/poll", Poll);
        devices.MapPost("/status", Status);
        velrinix.MapPost("/admin/pairing/approve", Approve);
    }

    // { capabilities: 1..3, credentialHash, proofHash } -> { requestId, code, expiresAt }
    private IResult Start(JsonElement body)
    {
        int capabilities = Int(body, "capabilities") ?? 0;
        string? credentialHash = HashText(body, "credentialHash");
        string? proofHash = HashText(body, "proofHash");
        if (capabilities is < 1 or > 3 || credentialHash is null || proofHash is null || credentialHash == proofHash)
            return Error(400, "PAIRING_REQUEST_INVALID");
        string code;
        do
        {
            int n = RandomNumberGenerator.GetInt32(1_000_000_000);
            code = $"{n / 1_000_000:000} {n / 1000 % 1000:000} {n % 1000:000}";
        } while (requests.Values.Any(r => r.Code == code));
        Request request = new()
        {
            RequestId = Guid.NewGuid(), Code = code, CredentialHash = credentialHash, ProofHash = proofHash,
            Capabilities = capabilities, ExpiresAt = DateTimeOffset.UtcNow.Add(Lifetime)
        };
        requests[request.RequestId] = request;
        return Results.Json(new { requestId = request.RequestId, code, expiresAt = request.ExpiresAt });
    }

    // { requestId?, proof } -> { state: "pending" } | { state: "connected", requestId, organizationId, capabilities }
    private IResult Poll(JsonElement body)
    {
        string? proofHash = HashOf(body, "proof");
        Request? request = requests.Values.FirstOrDefault(r => r.ProofHash == proofHash);
        if (proofHash is null || request is null ||
            (Text(body, "requestId") is { } id && id != request.RequestId.ToString("D")))
            return Error(404, "PAIRING_REQUEST_UNKNOWN");
        if (request.OrganizationId is null)
            return request.ExpiresAt < DateTimeOffset.UtcNow
                ? Error(410, "PAIRING_CODE_EXPIRED")
                : Results.Json(new { state = "pending" });
        return Connected(request);
    }

    // { requestId, credential } -> { state: "connected", requestId, organizationId, capabilities }
    private IResult Status(JsonElement body)
    {
        string? credentialHash = HashOf(body, "credential");
        if (credentialHash is null || !Guid.TryParse(Text(body, "requestId"), out Guid id) ||
            !requests.TryGetValue(id, out Request? request) || request.CredentialHash != credentialHash ||
            request.OrganizationId is null)
            return Error(401, "DEVICE_NOT_PAIRED");
        return Connected(request);
    }

    // Operator: { code, organizationId, capabilities? (within those asked for; default all of them) }
    private IResult Approve(JsonElement body)
    {
        string code = new((Text(body, "code") ?? "").Where(char.IsAsciiDigit).ToArray());
        Request? request = requests.Values.FirstOrDefault(r => r.Code.Replace(" ", "") == code && code.Length == 9);
        if (request is null)
            return Error(404, "PAIRING_CODE_UNKNOWN");
        if (request.OrganizationId is not null || request.ExpiresAt < DateTimeOffset.UtcNow)
            return Error(409, "PAIRING_CODE_NOT_PENDING");
        int capabilities = Int(body, "capabilities") ?? request.Capabilities;
        if (!Guid.TryParse(Text(body, "organizationId"), out Guid organization) || organization == Guid.Empty ||
            capabilities < 1 || (capabilities & ~request.Capabilities) != 0)
            return Error(400, "PAIRING_APPROVAL_INVALID");
        request.GrantedCapabilities = capabilities;
        request.OrganizationId = organization;
        return Connected(request);
    }

    // A paired device's call (Bearer paired-v1:{requestId}:{organizationId}:{base64 credential}), checked against the
    // stored credential hash: its device id, organization and credential, or null.
    internal (Guid DeviceId, Guid OrganizationId, byte[] Credential)? Device(HttpRequest http)
    {
        string[] parts = http.Headers.Authorization.ToString().Split(':');
        if (parts.Length != 4 || parts[0] != "Bearer paired-v1" || !Guid.TryParse(parts[1], out Guid id) ||
            !requests.TryGetValue(id, out Request? request) || request.OrganizationId?.ToString("D") != parts[2] ||
            HashOf(JsonSerializer.SerializeToElement(new { credential = parts[3] }), "credential") != request.CredentialHash)
            return null;
        return (id, request.OrganizationId.Value, Convert.FromBase64String(parts[3]));
    }

    private static IResult Connected(Request request) => Results.Json(new
    {
        state = "connected",
        requestId = request.RequestId,
        organizationId = request.OrganizationId,
        capabilities = request.GrantedCapabilities
    });

    private static int? Int(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out JsonElement value) &&
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number) ? number : null;

    // A hash as the client sends it: base64 of 32 bytes (SHA-256).
    private static string? HashText(JsonElement body, string name)
    {
        Span<byte> hash = stackalloc byte[32];
        return Text(body, name) is { } text && Convert.TryFromBase64String(text, hash, out int length) && length == 32
            ? text : null;
    }

    // The SHA-256 (base64) of a revealed base64 secret, to compare with the stored hash.
    private static string? HashOf(JsonElement body, string name)
    {
        try
        {
            return Text(body, name) is { Length: > 0 } text
                ? Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(text))) : null;
        }
        catch (FormatException) { return null; }
    }
}
