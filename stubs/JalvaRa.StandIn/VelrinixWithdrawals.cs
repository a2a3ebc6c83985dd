// Stand-in for the VELRINIX backend's withdrawal documents (https://primary.server.example/api/v1/devices/chz/withdrawals/...)
// and for the portal where an operator prepares and signs a withdrawal (/admin/withdrawals/...).
// The operator prepares a document (owner, place of business, codes); the portal signs its True API payload
// (here a detached CMS by the stand-in's own signer key) and hands the agent a challenge. The paired agent
// completes signing with its session receipt (HMAC-SHA256 with the device credential), claims the signed
// package once, reports what True API answered, and later reads the document back or reconciles it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using static JalvaRa.StandIn.Body;

namespace JalvaRa.StandIn;

/// <summary>
/// Keeps withdrawal documents in memory. The operator's challenge builds a JSON payload from the
/// owner, place and codes, and signs it as a detached CMS with a self-signed RSA certificate made
/// at startup. A paired device completes signing with a receipt whose first 32 bytes must be the
/// HMAC-SHA256, keyed by its credential, of a fixed prefix followed by the rest of the receipt; the
/// document then moves from "prepared" to "signed". Claim hands over the package. Outcome records
/// True API's answer as processing, released or unknown, and Readback or Reconcile settle it. Every
/// state change runs under a lock on the document.
/// </summary>
internal sealed class VelrinixWithdrawals(VelrinixPairing pairing)
{
    private static readonly byte[] ReceiptDomain = Encoding.ASCII.GetBytes("velrinix.withdrawal.session-receipt.v1\0");
    private static readonly string[] Released =
    [
        "WITHDRAWAL_CHZ_REJECTED_INVALID", "WITHDRAWAL_CHZ_RATE_LIMITED", "WITHDRAWAL_CHZ_NOT_POSTED",
        "WITHDRAWAL_CHZ_ACCESS_DENIED", "WITHDRAWAL_CHZ_AUTH_REQUIRED"
    ];
    private readonly ConcurrentDictionary<Guid, Document> documents = new();
    private readonly X509Certificate2 signer = CreateSigner();

    private sealed class Document
    {
        internal required Guid Id, Tenant, Device, Owner, Employee, Nonce, Fias;
        internal required string Certificate, Inn, Kpp;
        internal required DateTimeOffset ExpiresAt;
        internal required byte[] Payload, Signature;
        internal long Revision = 1;
        internal Guid? Attempt, Session;
        internal string State = "prepared";
        internal string? RemoteId, SafeCode, SystemStatus;
        internal DateTimeOffset UpdatedAt;
    }

    internal void Map(RouteGroupBuilder velrinix)
    {
        var withdrawals = velrinix.MapGroup("/api/v1/devices/chz/withdrawals").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers["X-VELRINIX-Request"] != "1"
                ? Error(400, "VELRINIX_REQUEST_HEADER_REQUIRED")
                : pairing.Device(context.HttpContext.Request) is null
                    ? Error(401, "CHZ_AGENT_UNAUTHORIZED")
                    : await next(context));
        withdrawals.MapPost("/complete-signing", CompleteSigning);
        withdrawals.MapPost("/claim", Claim);
        withdrawals.MapPost("/outcome", Outcome);
        withdrawals.MapPost("/pending", Pending);
        withdrawals.MapPost("/readback", Readback);
        withdrawals.MapPost("/reconcile", Reconcile);
        velrinix.MapPost("/admin/withdrawals/challenge", Challenge);
        velrinix.MapPost("/admin/withdrawals/document", (JsonElement body) =>
            Guid.TryParse(Text(body, "documentId"), out Guid id) && documents.TryGetValue(id, out Document? document)
                ? Results.Json(new
                {
                    documentId = id, revision = document.Revision, state = document.State, attemptId = document.Attempt,
                    remoteDocumentId = document.RemoteId, safeCode = document.SafeCode, systemStatus = document.SystemStatus
                })
                : Error(404, "WITHDRAWAL_DOCUMENT_UNKNOWN"));
    }

    // Operator: { tenantId, deviceId, ownerId, ownerInn, kpp, fiasId, certificateSha256, codes: [...] } -> the challenge
    // the portal hands to the agent's /withdrawals/ page.
    private IResult Challenge(JsonElement body)
    {
        string[] codes = body.TryGetProperty("codes", out JsonElement list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(code => code.GetString() ?? "").Where(code => code.Length > 0).ToArray() : [];
        if (!Guid.TryParse(Text(body, "tenantId"), out Guid tenant) || !Guid.TryParse(Text(body, "deviceId"), out Guid device) ||
            !Guid.TryParse(Text(body, "ownerId"), out Guid owner) || !Guid.TryParse(Text(body, "fiasId"), out Guid fias) ||
            Text(body, "ownerInn") is not { } inn || Text(body, "certificateSha256") is not { Length: 64 } certificate ||
            codes.Length == 0)
            return Error(400, "WITHDRAWAL_CHALLENGE_INVALID");
        string kpp = Text(body, "kpp") ?? "";
        Guid id = Guid.NewGuid();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["inn"] = inn, ["kpp"] = kpp, ["fias_id"] = fias, ["action"] = "OTHER",
            ["action_date"] = now.ToString("yyyy-MM-dd"), ["document_type"] = "OTHER", ["document_number"] = id.ToString("D"),
            ["document_date"] = now.ToString("yyyy-MM-dd"), ["products"] = codes.Select(code => new { cis = code }).ToArray()
        });
        SignedCms cms = new(new ContentInfo(payload), detached: true);
        cms.ComputeSignature(new CmsSigner(signer));
        Document document = new()
        {
            Id = id, Tenant = tenant, Device = device, Owner = owner, Employee = Guid.NewGuid(), Nonce = Guid.NewGuid(),
            Fias = fias, Certificate = certificate.ToLowerInvariant(), Inn = inn, Kpp = kpp, ExpiresAt = now.AddMinutes(5),
            Payload = payload, Signature = cms.Encode()
        };
        documents[id] = document;
        return Results.Json(new
        {
            nonce = document.Nonce, tenantId = tenant, deviceId = device, ownerId = owner, employeeId = document.Employee,
            documentId = id, revision = document.Revision, certificateSha256 = document.Certificate,
            expiresAtUtc = document.ExpiresAt, ownerInn = inn, kpp, fiasId = fias
        });
    }

    // { receiptBase64, ownerInn, kpp, fiasId } -> { documentId, attemptId, tenantId, sessionId, certificateSha256 }
    private IResult CompleteSigning(JsonElement body, HttpRequest http)
    {
        var device = pairing.Device(http)!.Value;
        JsonElement receipt;
        try
        {
            byte[] envelope = Convert.FromBase64String(Text(body, "receiptBase64") ?? "");
            byte[] mac = HMACSHA256.HashData(device.Credential, ReceiptDomain.Concat(envelope.Skip(32)).ToArray());
            if (envelope.Length < 64 || !CryptographicOperations.FixedTimeEquals(mac, envelope.AsSpan(0, 32)))
                return Error(403, "WITHDRAWAL_SIGNATURE_OR_SESSION_REJECTED");
            receipt = JsonDocument.Parse(envelope.AsMemory(32)).RootElement;
        }
        catch (Exception error) when (error is FormatException or JsonException)
        {
            return Error(403, "WITHDRAWAL_SIGNATURE_OR_SESSION_REJECTED");
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (receipt.GetProperty("checkedAtUtc").GetDateTimeOffset() > now.AddSeconds(5) ||
            receipt.GetProperty("expiresAtUtc").GetDateTimeOffset() <= now.AddSeconds(-5))
            return Error(403, "WITHDRAWAL_DEVICE_CLOCK_OUT_OF_SYNC");
        if (receipt.GetProperty("deviceId").GetGuid() != device.DeviceId)
            return Error(403, "WITHDRAWAL_DEVICE_ACCESS_DENIED");
        if (!documents.TryGetValue(receipt.GetProperty("documentId").GetGuid(), out Document? document) ||
            document.Device != device.DeviceId || document.Nonce != receipt.GetProperty("nonce").GetGuid() ||
            document.Tenant != receipt.GetProperty("tenantId").GetGuid() || document.Owner != receipt.GetProperty("ownerId").GetGuid() ||
            document.Employee != receipt.GetProperty("employeeId").GetGuid() ||
            document.Certificate != receipt.GetProperty("certificateSha256").GetString()?.ToLowerInvariant())
            return Error(403, "WITHDRAWAL_REQUEST_REJECTED");
        lock (document)
        {
            if (document.Attempt is not null)
                return Error(409, "WITHDRAWAL_STATE_CONFLICT");
            if (document.ExpiresAt <= now)
                return Error(409, "WITHDRAWAL_REQUEST_REJECTED");
            if (receipt.GetProperty("revision").GetInt64() != document.Revision)
                return Error(409, "WITHDRAWAL_COMPOSITION_NOT_CURRENT");
            if (Text(body, "ownerInn") != document.Inn || (Text(body, "kpp") ?? "") != document.Kpp ||
                Text(body, "fiasId") != document.Fias.ToString("D"))
                return Error(409, "WITHDRAWAL_PLACE_OF_BUSINESS_NOT_CONFIRMED");
            document.Attempt = Guid.NewGuid();
            document.Session = receipt.GetProperty("sessionId").GetGuid();
            Update(document, "signed", null);
            return Results.Json(new
            {
                documentId = document.Id, attemptId = document.Attempt, tenantId = document.Tenant,
                sessionId = document.Session, certificateSha256 = document.Certificate
            });
        }
    }

    // { attemptId, sessionId } -> the signed package, once.
    private IResult Claim(JsonElement body, HttpRequest http)
    {
        Document? document = Find(body, http);
        if (document is null)
            return Error(409, "WITHDRAWAL_STATE_CONFLICT");
        lock (document)
        {
            if (document.State != "signed" || Text(body, "sessionId") != document.Session?.ToString("D"))
                return Error(409, "WITHDRAWAL_STATE_CONFLICT");
            Update(document, "claimed", null);
            return Results.Json(new
            {
                schemaVersion = "jalvara.withdrawal-transport.v1", attemptId = document.Attempt, deviceId = document.Device,
                sessionId = document.Session, certificateSha256 = document.Certificate,
                payloadBase64 = Convert.ToBase64String(document.Payload), signatureBase64 = Convert.ToBase64String(document.Signature)
            });
        }
    }

    // { scopeId, documentId, attemptId, externalId, safeCode } -> { changed, released }. Repeating the recorded outcome
    // answers the same; a different one after it is a conflict.
    private IResult Outcome(JsonElement body, HttpRequest http)
    {
        Document? document = Find(body, http);
        string? code = Text(body, "safeCode"), remote = Text(body, "externalId");
        if (document is null || code is null)
            return Error(409, "WITHDRAWAL_STATE_CONFLICT");
        lock (document)
        {
            if (document.State is "signed" or "claimed")
            {
                document.RemoteId = remote;
                Update(document, code == "WITHDRAWAL_DOCUMENT_PROCESSING" && remote is not null ? "processing"
                    : Released.Contains(code) ? "released" : "unknown", code);
            }
            else if (document.SafeCode != code || document.RemoteId != remote)
                return Error(409, "WITHDRAWAL_STATE_CONFLICT");
            return Results.Json(new { changed = true, released = document.State == "released" });
        }
    }

    // { skip: [documentId...] } -> { receipts: documents sent and awaiting readback, continuations: outcomes unknown }
    private IResult Pending(JsonElement body, HttpRequest http)
    {
        Guid device = pairing.Device(http)!.Value.DeviceId;
        HashSet<string> skip = body.TryGetProperty("skip", out JsonElement list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(item => item.GetString() ?? "").ToHashSet() : [];
        Document[] mine = documents.Values.Where(d => d.Device == device && !skip.Contains(d.Id.ToString("D"))).ToArray();
        return Results.Json(new
        {
            receipts = mine.Where(d => d.State == "processing").Take(100).Select(d => new
            {
                tenantId = d.Tenant, documentId = d.Id, receiptAttemptId = d.Attempt, legalEntityId = d.Owner,
                remoteDocumentId = d.RemoteId, certificateSha256 = d.Certificate
            }),
            continuations = mine.Where(d => d.State == "unknown").Take(50).Select(d => new
            {
                tenantId = d.Tenant, documentId = d.Id, receiptAttemptId = d.Attempt, legalEntityId = d.Owner,
                certificateSha256 = d.Certificate, updatedAtUtc = d.UpdatedAt
            })
        });
    }

    // { scopeId, documentId, attemptId, systemBody: base64 of True API's document info } -> { accepted }
    private IResult Readback(JsonElement body, HttpRequest http)
    {
        Document? document = Find(body, http);
        JsonElement? info = Info(body);
        if (document is null || info is not { } system || document.State != "processing" ||
            Text(system, "number") != document.RemoteId)
            return Error(409, "WITHDRAWAL_STATE_CONFLICT");
        lock (document)
        {
            document.SystemStatus = Text(system, "status");
            if (document.SystemStatus is "CHECKED_OK" or "CHECKED_NOT_OK" or "PROCESSING_ERROR" or "CANCELLED")
                Update(document, document.SystemStatus == "CHECKED_OK" ? "accepted" : "rejected", document.SafeCode);
            return Results.Json(new { accepted = true });
        }
    }

    // { scopeId, documentId, attemptId, candidateDocumentId, systemBody } -> { changed, matched }: matched when True API's
    // document carries exactly this attempt's payload.
    private IResult Reconcile(JsonElement body, HttpRequest http)
    {
        Document? document = Find(body, http);
        JsonElement? info = Info(body);
        if (document is null || info is not { } system || document.State != "unknown")
            return Error(409, "WITHDRAWAL_STATE_CONFLICT");
        lock (document)
        {
            bool matched = Text(system, "number") is { } number && number == Text(body, "candidateDocumentId") &&
                Text(system, "product_document") == Convert.ToBase64String(document.Payload);
            if (matched)
            {
                document.RemoteId = Text(body, "candidateDocumentId");
                Update(document, "processing", "WITHDRAWAL_DOCUMENT_PROCESSING");
            }
            return Results.Json(new { changed = true, matched });
        }
    }

    private Document? Find(JsonElement body, HttpRequest http)
    {
        Guid device = pairing.Device(http)!.Value.DeviceId;
        return Guid.TryParse(Text(body, "attemptId"), out Guid attempt)
            ? documents.Values.FirstOrDefault(d => d.Attempt == attempt && d.Device == device &&
                (Text(body, "documentId") is not { } id || id == d.Id.ToString("D")))
            : null;
    }

    private static JsonElement? Info(JsonElement body)
    {
        try
        {
            return JsonDocument.Parse(Convert.FromBase64String(Text(body, "systemBody") ?? "")).RootElement;
        }
        catch (Exception error) when (error is FormatException or JsonException)
        {
            return null;
        }
    }

    private static void Update(Document document, string state, string? code)
    {
        document.State = state;
        document.SafeCode = code;
        document.UpdatedAt = DateTimeOffset.UtcNow;
    }

    // The portal operator's signing key: a self-signed certificate made when the stand-in starts.
    private static X509Certificate2 CreateSigner()
    {
        RSA key = RSA.Create(2048);
        CertificateRequest request = new("CN=JalvaRa stand-in portal signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    private static IResult Error(int status, string safeCode) => Results.Json(new { safeCode }, statusCode: status);
}
