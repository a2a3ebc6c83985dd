// Stand-in for the VELRINIX backend's ЧЗ verification queue and scheduled ЧЗ shifts
// (https://primary.server.example/api/v1/chz-agent/jobs/..., /api/v1/devices/chz/jobs/..., /api/v1/devices/chz/schedule/current)
// and for the portal where an operator queues a marking code for checking or plans a shift (/admin/chz/...).
// A queued code is leased to the workstation that claims it for its legal entity, and the lease's completion is recorded.
using System.Collections.Concurrent;
using System.Text.Json;
using static JalvaRa.StandIn.Body;

namespace JalvaRa.StandIn;

/// <summary>
/// Keeps ЧЗ verification jobs and planned shifts in memory. An operator enqueues a job, which
/// starts as "queued". A claim takes a queued job that matches the caller: a job not marked Ozon
/// for a token-file agent, or a job of the requested legal entity for a paired device. The claim
/// gives the job a new lease token and marks it "leased". A completion that echoes that token moves
/// the job to "completed" and stores its outcome, which the operator's state endpoint reads back.
/// Each organization holds one shift, and a later plan replaces it; paired devices get it as a
/// window that ends at most 20 seconds ahead.
/// </summary>
internal sealed class VelrinixChzJobs(VelrinixPairing pairing)
{
    private readonly ConcurrentDictionary<Guid, Job> jobs = new();
    private readonly ConcurrentDictionary<Guid, Shift> shifts = new();

    private sealed class Job
    {
        internal required Guid Id, LegalEntity;
        internal required string Gtin, Code, ExternalOrderId;
        internal required bool Ozon;
        internal Guid? Lease;
        internal string State = "queued";
        internal string? Outcome, SafeResultCode;
    }

    private sealed record Shift(Guid LegalEntityId, long Revision, string CertificateSha256, DateTimeOffset StartUtc, DateTimeOffset EndUtc);

    internal void Map(RouteGroupBuilder velrinix)
    {
        var tokenFile = velrinix.MapGroup("/api/v1/chz-agent/jobs").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal)
                ? await next(context) : Error(401, "CHZ_AGENT_UNAUTHORIZED"));
        tokenFile.MapPost("/claim", (JsonElement body) => Claim(body, false));
        tokenFile.MapPost("/complete", (JsonElement body) => Complete(body, false));
        var paired = velrinix.MapGroup("/api/v1/devices/chz").AddEndpointFilter(async (context, next) =>
            pairing.Device(context.HttpContext.Request) is null ? Error(401, "CHZ_AGENT_UNAUTHORIZED") : await next(context));
        paired.MapPost("/jobs/claim", (JsonElement body) => Claim(body, true));
        paired.MapPost("/jobs/complete", (JsonElement body) => Complete(body, false));
        paired.MapPost("/ozon/jobs/complete", (JsonElement body) => Complete(body, true));
        paired.MapPost("/schedule/current", (HttpRequest http) => Current(pairing.Device(http)!.Value.OrganizationId));
        velrinix.MapPost("/admin/chz/jobs", Enqueue);
        velrinix.MapPost("/admin/chz/jobs/state", (JsonElement body) =>
            Guid.TryParse(Text(body, "verificationId"), out Guid id) && jobs.TryGetValue(id, out Job? job)
                ? Results.Json(new { state = job.State, outcome = job.Outcome, safeResultCode = job.SafeResultCode })
                : Error(404, "CHZ_JOB_UNKNOWN"));
        velrinix.MapPost("/admin/chz/schedule", (JsonElement body) =>
        {
            Shift? shift = body.Deserialize<Shift>(JsonSerializerOptions.Web);
            if (!Guid.TryParse(Text(body, "organizationId"), out Guid organization) || shift is null)
                return Error(400, "CHZ_SCHEDULE_INVALID");
            shifts[organization] = shift;
            return Results.Json(shift);
        });
    }

    // Operator: { legalEntityId, gtin, markingCode, externalOrderId?, ozon? } -> { verificationId }
    private IResult Enqueue(JsonElement body)
    {
        if (!Guid.TryParse(Text(body, "legalEntityId"), out Guid legalEntity) || Text(body, "gtin") is not { Length: 14 } gtin ||
            Text(body, "markingCode") is not { Length: >= 20 } code)
            return Error(400, "CHZ_JOB_INVALID");
        Job job = new()
        {
            Id = Guid.NewGuid(), LegalEntity = legalEntity, Gtin = gtin, Code = code,
            ExternalOrderId = Text(body, "externalOrderId") ?? "1", Ozon = body.TryGetProperty("ozon", out var ozon) && ozon.GetBoolean()
        };
        jobs[job.Id] = job;
        return Results.Json(new { verificationId = job.Id });
    }

    // { workstationId, legalEntityId? } -> a five-minute lease of the oldest queued code, or 204.
    private IResult Claim(JsonElement body, bool paired)
    {
        string workstation = Text(body, "workstationId") ?? "";
        Guid.TryParse(Text(body, "legalEntityId"), out Guid legalEntity);
        Job? job = jobs.Values.FirstOrDefault(j => j.State == "queued" && (!paired ? !j.Ozon : j.LegalEntity == legalEntity));
        if (job is null)
            return Results.NoContent();
        job.Lease = Guid.NewGuid();
        job.State = "leased";
        var lease = new Dictionary<string, object>
        {
            ["schema"] = job.Ozon ? "jalvara.ozon-chz-agent-lease.v1" : "jalvara.chz-agent-lease.v1",
            ["verificationId"] = job.Id, ["leaseToken"] = job.Lease, ["workstationId"] = workstation,
            ["leaseExpiresAtUtc"] = DateTimeOffset.UtcNow.AddMinutes(4), ["legalEntityId"] = job.LegalEntity,
            ["gtin"] = job.Gtin, ["markingCodeBase64"] = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(job.Code)),
            ["markingCodeExposedToBrowser"] = false, ["markingCodePersistedByServer"] = false
        };
        if (job.Ozon)
        {
            lease["scopeId"] = job.Id;
            lease["marketplaceAccountId"] = job.LegalEntity;
            lease["postingNumber"] = job.ExternalOrderId + "-1";
            lease["sku"] = "1" + job.ExternalOrderId;
            lease["unitOrdinal"] = 1;
            lease["assignmentRevision"] = 1;
        }
        else
        {
            lease["externalOrderId"] = job.ExternalOrderId;
        }
        return Results.Json(lease);
    }

    // { verificationId, leaseToken, outcome, safeResultCode, ... } -> the recorded completion.
    private IResult Complete(JsonElement body, bool ozon)
    {
        if (!Guid.TryParse(Text(body, "verificationId"), out Guid id) || !jobs.TryGetValue(id, out Job? job) ||
            job.Ozon != ozon || job.State != "leased" || Text(body, "leaseToken") != job.Lease?.ToString("D"))
            return Error(409, "CHZ_LEASE_NOT_CURRENT");
        job.State = "completed";
        job.Outcome = Text(body, "outcome");
        job.SafeResultCode = Text(body, "safeResultCode");
        return Results.Json(new
        {
            schema = ozon ? "jalvara.ozon-chz-agent-completion.v1" : "jalvara.chz-agent-completion.v1",
            verificationId = id, markingCodeExposed = false
        });
    }

    // The organization's planned shift as a window valid for the next 20 seconds, or 204.
    private IResult Current(Guid organization)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (!shifts.TryGetValue(organization, out Shift? shift) || shift.EndUtc <= now)
            return Results.NoContent();
        DateTimeOffset until = now.AddSeconds(20) < shift.EndUtc ? now.AddSeconds(20) : shift.EndUtc;
        return Results.Json(new
        {
            shift.LegalEntityId, shift.Revision, shift.CertificateSha256, shift.StartUtc, shift.EndUtc, validUntilUtc = until
        }, JsonSerializerOptions.Web);
    }
}
