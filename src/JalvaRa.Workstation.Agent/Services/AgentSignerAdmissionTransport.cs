/*
 * Asks the server whether a signature made with a workstation certificate may sign in for a bound
 * organisation, authenticating with a device token. Both public entry points funnel into
 * SendAsync, which reads the device token, posts a versioned JSON request with a fresh request id,
 * and wipes the token bytes whatever the outcome. The reply is accepted only when it is a 200 JSON
 * answer from the exact endpoint that echoes the schema, request id, tenant, legal entity and
 * certificate hash and carries a still-valid expiry. Network and server faults become retryable
 * 503 refusals, and every other mismatch becomes a non-retryable 403.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalvaRa.Shared.Devices;

namespace JalvaRa.Workstation.Agent.Services;

// The VELRINIX server's word that this signature's certificate may sign in for the bound organisation now.
internal sealed record FreshAgentSigner(
    bool RequiresMchd,
    DateTimeOffset ValidUntilUtc,
    DateTimeOffset? ScheduleValidUntilUtc = null,
    string? RecheckTicket = null);

/// <summary>
/// Supplies a default scheduled check that always fails with a 403 access denial, so an
/// implementation that does not override it refuses scheduled admissions.
/// </summary>
internal interface IAgentSignerAdmissionTransport
{
    Task<FreshAgentSigner> VerifyAsync(
        AgentAuthenticationBinding binding,
        string challenge,
        string signature,
        CancellationToken cancellationToken,
        string? workstationLoginGrant = null,
        string? signerRecheckTicket = null);

    Task<FreshAgentSigner> VerifyScheduledAsync(
        AgentAuthenticationBinding binding,
        string challenge,
        string signature,
        long revision,
        CancellationToken cancellationToken) =>
        Task.FromException<FreshAgentSigner>(new AgentStateException("CHZ_SCHEDULE_ACCESS_DENIED", StatusCodes.Status403Forbidden));
}

internal sealed class AgentSignerAdmissionTransport : IAgentSignerAdmissionTransport, IDisposable
{
    private const string SchemaVersion = "jalvara.agent-signer-admission.v1";
    /// <summary>
    /// Caps the accepted reply at 16 KiB; larger bodies are treated as invalid.
    /// </summary>
    private const int MaximumResponseBytes = 16 * 1024;
    private readonly HttpClient httpClient;
    private readonly Func<byte[]> readDeviceToken;
    private readonly TimeProvider clock;
    private readonly Uri endpoint;

    internal AgentSignerAdmissionTransport(
        HttpMessageHandler handler,
        Func<byte[]> readDeviceToken,
        TimeProvider clock,
        bool allowPairedBackend = false)
    {
        // The client owns and disposes the given handler, and any request longer than 15 seconds
        // is cancelled.
        httpClient = new HttpClient(handler, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(15) };
        this.readDeviceToken = readDeviceToken;
        this.clock = clock;
        // The paired-device backend and the agent backend use different paths under the same
        // primary server address; the path is fixed at construction.
        endpoint = new Uri(VelrinixServerAddresses.Primary, allowPairedBackend
            ? "api/v1/devices/chz/signer-admission"
            : "api/v1/chz-agent/signer-admission");
    }

    public Task<FreshAgentSigner> VerifyAsync(
        AgentAuthenticationBinding binding,
        string challenge,
        string signature,
        CancellationToken cancellationToken,
        string? workstationLoginGrant = null,
        string? signerRecheckTicket = null) =>
        SendAsync(binding, challenge, signature, workstationLoginGrant, signerRecheckTicket, null, cancellationToken);

    public Task<FreshAgentSigner> VerifyScheduledAsync(
        AgentAuthenticationBinding binding,
        string challenge,
        string signature,
        long revision,
        CancellationToken cancellationToken) =>
        SendAsync(binding, challenge, signature, null, null, revision, cancellationToken);

    /// <summary>
    /// A non-null scheduleRevision marks a scheduled check and makes scheduleValidUntilUtc
    /// mandatory in the reply; the grant and recheck ticket are null in that mode.
    /// </summary>
    private async Task<FreshAgentSigner> SendAsync(
        AgentAuthenticationBinding binding,
        string challenge,
        string signature,
        string? workstationLoginGrant,
        string? signerRecheckTicket,
        long? scheduleRevision,
        CancellationToken cancellationToken)
    {
        byte[] deviceToken;
        try
        {
            // A failure to read the token is reported as a 403 carrying the code of the bootstrap
            // exception.
            deviceToken = readDeviceToken();
        }
        catch (PolicyBootstrapException exception)
        {
            throw new AgentStateException(exception.Code, StatusCodes.Status403Forbidden);
        }
        // A new id per call; the reply must echo it, so an answer to any other request is
        // rejected.
        var requestId = Guid.NewGuid();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Encoding.UTF8.GetString(deviceToken));
            VelrinixServerRequestContract.Apply(request);
            request.Content = JsonContent.Create(new
            {
                schemaVersion = SchemaVersion,
                requestId,
                tenantId = binding.TenantId,
                legalEntityId = binding.LegalEntityId,
                organisationInn = binding.OrganisationInn,
                certificateSha256 = binding.CertificateSha256,
                challenge,
                signature,
                workstationLoginGrant,
                signerRecheckTicket,
                scheduleRevision
            });
            HttpResponseMessage response;
            try
            {
                // Only the headers are awaited here; the body is read later, once the status and
                // content type have passed.
                response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                // Cancellation by the caller propagates as cancellation; a timeout or transport
                // error with no cancellation requested becomes a retryable 503.
                cancellationToken.ThrowIfCancellationRequested();
                throw new AgentStateException("CHZ_SIGNER_ADMISSION_UNAVAILABLE", StatusCodes.Status503ServiceUnavailable, true);
            }

            using (response)
            {
                if ((int)response.StatusCode >= 500)
                    throw new AgentStateException("CHZ_SIGNER_ADMISSION_UNAVAILABLE", StatusCodes.Status503ServiceUnavailable, true);
                // Besides a plain 200, the final request URI must still equal the endpoint, and
                // the content type must be application/json; anything else is a 403 denial.
                if (response.StatusCode != HttpStatusCode.OK ||
                    response.RequestMessage?.RequestUri != endpoint ||
                    response.Content.Headers.ContentType?.MediaType != "application/json")
                    throw new AgentStateException("CHZ_SIGNER_ADMISSION_DENIED", StatusCodes.Status403Forbidden);
                var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                if (body.Length > MaximumResponseBytes)
                    throw Invalid();
                try
                {
                    using var document = JsonDocument.Parse(body);
                    var root = document.RootElement;
                    // Each field is checked in order and the first failure rejects the reply. The
                    // certificate hash is compared case-insensitively, and validUntilUtc must be
                    // strictly later than the clock, so an expiry equal to the current time fails.
                    if (root.ValueKind != JsonValueKind.Object ||
                        !root.TryGetProperty("schemaVersion", out var schema) || schema.ValueKind != JsonValueKind.String ||
                        schema.GetString() != SchemaVersion ||
                        !root.TryGetProperty("requestId", out var id) || !id.TryGetGuid(out var answered) || answered != requestId ||
                        !root.TryGetProperty("tenantId", out var tenant) || !tenant.TryGetGuid(out var tenantId) ||
                        tenantId != binding.TenantId ||
                        !root.TryGetProperty("legalEntityId", out var legal) || !legal.TryGetGuid(out var legalEntityId) ||
                        legalEntityId != binding.LegalEntityId ||
                        !root.TryGetProperty("certificateSha256", out var certificate) ||
                        certificate.ValueKind != JsonValueKind.String ||
                        !string.Equals(certificate.GetString(), binding.CertificateSha256, StringComparison.OrdinalIgnoreCase) ||
                        !root.TryGetProperty("requiresMchd", out var mchd) ||
                        mchd.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                        !root.TryGetProperty("validUntilUtc", out var until) || !until.TryGetDateTimeOffset(out var validUntil) ||
                        validUntil <= clock.GetUtcNow())
                        throw Invalid();
                    DateTimeOffset? scheduleUntil = null;
                    if (scheduleRevision is not null)
                    {
                        // Only a presence and format check: the schedule expiry is not compared
                        // with the clock.
                        if (!root.TryGetProperty("scheduleValidUntilUtc", out var schedule) ||
                            !schedule.TryGetDateTimeOffset(out var parsed))
                            throw Invalid();
                        scheduleUntil = parsed;
                    }
                    // The recheck ticket is optional; if it is absent or not a string it becomes
                    // null instead of rejecting the reply.
                    var ticket = root.TryGetProperty("signerRecheckTicket", out var recheck) &&
                        recheck.ValueKind == JsonValueKind.String ? recheck.GetString() : null;
                    return new FreshAgentSigner(mchd.GetBoolean(), validUntil, scheduleUntil, ticket);
                }
                catch (JsonException)
                {
                    throw Invalid();
                }
            }
        }
        finally
        {
            // Runs on every path, including refusals and cancellation, so the token bytes never
            // outlive the call.
            CryptographicOperations.ZeroMemory(deviceToken);
        }
    }

    private static AgentStateException Invalid() =>
        new("CHZ_SIGNER_ADMISSION_INVALID", StatusCodes.Status403Forbidden);

    public void Dispose() => httpClient.Dispose();
}
