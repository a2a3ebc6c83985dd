/*
 * Polls a job server for marking-code verification leases, checks each code through a verification
 * transport using a session token from the vault, and posts the outcome back, one lease per timed
 * cycle until the host stops. ExecuteAsync runs the loop and turns each failure code into a wait
 * state, a backoff delay or an opened telemetry circuit. ProcessOneAsync does one cycle: check the
 * session binding and authority, claim a lease, copy the token and marking code, verify, wipe both
 * copies, then complete. Claim and completion share CreateAuthenticatedRequest, SendServerAsync,
 * ValidateServerResponse and ReadBoundedAsync, which raise ChzVerificationWorkerException codes.
 * The retry streak, retry delay and claim-preference counter carry state from one cycle to the
 * next.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalvaRa.Shared.Devices;

namespace JalvaRa.Workstation.Agent.Services;

internal sealed partial class ChzVerificationQueueWorker : BackgroundService
{
    /// <summary>
    /// The timing self-test requires this to be at least 45 seconds and under one minute, so
    /// changing it outside that range makes RunTimingSafetySelfTest return false.
    /// </summary>
    private static readonly TimeSpan ServerRequestTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Upper bound for the transient-failure backoff. The timing self-test expects the eighth
    /// failure at a 5 second poll to land exactly on this cap.
    /// </summary>
    private static readonly TimeSpan MaximumTransientRetryDelay = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Built from a fixed primary address rather than options. Only the classification self-test
    /// uses it, as both the expected and the actual endpoint.
    /// </summary>
    private static readonly Uri DefaultClaimEndpoint = new(VelrinixServerAddresses.Primary, "api/v1/chz-agent/jobs/claim");
    private const int MaximumTokenBytes = 512;
    /// <summary>
    /// Delays used after a retryable completion, indexed by chzRetryStreak - 1: 1, 2 and 5 minutes,
    /// then 15 minutes for the fourth and every later retry. RunChzRetrySelfTest pins these exact
    /// values.
    /// </summary>
    private static readonly TimeSpan[] ChzRetryDelays =
    [
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15)
    ];
    private readonly ChzVerificationQueueWorkerOptions options;
    private readonly AgentStateMachine stateMachine;
    private readonly TrueApiSessionVault vault;
    private readonly TrueApiVerificationTransport verificationTransport;
    private readonly TimeProvider timeProvider;
    private readonly ChzVerificationWorkerTelemetry telemetry;
    private readonly ILogger<ChzVerificationQueueWorker> logger;
    private readonly HttpClient serverClient;
    private readonly DevicePairingClient? pairing;
    /// <summary>
    /// Count of consecutive retryable outcomes. It is capped at ChzRetryDelays.Length so that
    /// streak - 1 stays a valid index, and it is reset to 0 by any completion that is not
    /// retryable.
    /// </summary>
    private int chzRetryStreak;
    /// <summary>
    /// Set by ProcessOneAsync only for a retryable outcome. ExecuteAsync clears it before each
    /// cycle and uses it instead of the poll interval when it is set.
    /// </summary>
    private TimeSpan? chzRetryDelay;
    /// <summary>
    /// Incremented atomically on each paired claim. Even results send one preference value and odd
    /// results the other, so successive claims alternate.
    /// </summary>
    private int claimPreference;
    /// <summary>
    /// Recomputed on each access from options.ServerBaseAddress, so the relative path resolves
    /// against that base under normal Uri rules.
    /// </summary>
    private Uri ClaimEndpoint => new(options.ServerBaseAddress, "api/v1/chz-agent/jobs/claim");
    private Uri CompleteEndpoint => new(options.ServerBaseAddress, "api/v1/chz-agent/jobs/complete");
    public ChzVerificationQueueWorker(
        ChzVerificationQueueWorkerOptions options, AgentStateMachine stateMachine, TrueApiSessionVault vault,
        TrueApiVerificationTransport verificationTransport, TimeProvider timeProvider, ChzVerificationWorkerTelemetry telemetry,
        ILogger<ChzVerificationQueueWorker> logger, DevicePairingClient? pairing = null)
    { this.options = options; this.stateMachine = stateMachine; this.vault = vault; this.verificationTransport = verificationTransport; this.timeProvider = timeProvider; this.telemetry = telemetry; this.logger = logger; this.pairing = pairing;
      // Redirects, cookies, proxy and decompression are off, and there is one connection per
      // server. With redirects off, a 3xx response reaches the status mapping and becomes
      // CHZ_AGENT_SERVER_REJECTED. Passing true makes the client own the handler, so Dispose
      // releases both.
      serverClient = new(new SocketsHttpHandler{AllowAutoRedirect=false,UseCookies=false,UseProxy=false,AutomaticDecompression=DecompressionMethods.None,ConnectTimeout=TimeSpan.FromSeconds(10),PooledConnectionLifetime=TimeSpan.FromMinutes(5),MaxConnectionsPerServer=1},true){Timeout=ServerRequestTimeout}; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A disabled worker only records its status and returns, so the polling loop never starts.
        if (!options.Enabled) { telemetry.SetStatus("disabled", "CHZ_WORKER_DISABLED"); return; }
        // Runs outside the loop's try, so an invalid configuration throws
        // InvalidOperationException out of ExecuteAsync instead of opening the circuit.
        ValidateConfiguration();
        var consecutiveTransientFailures = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            // While the circuit is open no server call is made. The loop only waits one poll
            // interval and checks again.
            if (telemetry.IsCircuitOpen) { await DelaySafelyAsync(options.PollInterval, stoppingToken); continue; }
            var nextDelay = options.PollInterval;
            try
            {
                // Reset at the start of every cycle. ProcessOneAsync then overwrites it as it
                // reaches later stages.
                telemetry.SetStatus("waiting_session", "PRODUCTION_SESSION_REQUIRED");
                // Cleared so that a delay set by an earlier retryable cycle is not reused after a
                // cycle that ends differently or throws.
                chzRetryDelay = null;
                await ProcessOneAsync(stoppingToken);
                // A cycle that returns normally ends any transient streak. If the verification
                // outcome was retryable, its streak delay replaces the poll interval.
                consecutiveTransientFailures = 0; if (chzRetryDelay is { } retryDelay) nextDelay = retryDelay;
            }
            catch (AgentStateException exception) when (IsExpectedSessionWaitState(exception.Code))
            {
                consecutiveTransientFailures = 0; telemetry.SetStatus("waiting_session", exception.Code);
            }
            catch (AgentStateException exception)
            {
                // Any other state error pauses the worker: the circuit opens, and the check at the
                // top of the loop then keeps it waiting.
                consecutiveTransientFailures = 0; telemetry.OpenCircuit(exception.Code, "paused"); LogVerificationCycleFailed(logger, exception.Code);
            }
            catch (ChzVerificationWorkerException exception) when (IsExpectedSessionWaitState(exception.Code))
            {
                // The authority-check code maps to waiting_authority and the other wait codes to
                // waiting_session. The circuit stays closed and the next cycle runs after the
                // normal interval.
                consecutiveTransientFailures = 0; telemetry.SetStatus(
                    exception.Code == "CHZ_SESSION_AUTHORITY_CHECK_REQUIRED" ? "waiting_authority" : "waiting_session",
                    exception.Code);
            }
            catch (ChzVerificationWorkerException exception) when (IsTransientServerFailure(exception.Code))
            {
                // Capped at 16 so the counter stays bounded. GetTransientRetryDelay stops growing
                // at the fifth failure anyway.
                consecutiveTransientFailures = Math.Min(consecutiveTransientFailures + 1, 16);
                // Example with a 5 second poll: failures 1 to 4 give 5, 10, 20 and 40 seconds, and
                // the fifth would give 80 but is capped at 60.
                nextDelay = GetTransientRetryDelay(options.PollInterval, consecutiveTransientFailures);
                telemetry.RecordTransientFailure(exception.Code);
                LogVerificationCycleFailed(logger, exception.Code);
            }
            catch (ChzVerificationWorkerException exception)
            {
                consecutiveTransientFailures = 0; telemetry.OpenCircuit(exception.Code, "paused"); LogVerificationCycleFailed(logger, exception.Code);
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                // The filter lets exceptions raised during shutdown propagate. Any other
                // unexpected exception pauses the worker under a single generic code.
                consecutiveTransientFailures = 0; telemetry.OpenCircuit("CHZ_WORKER_UNEXPECTED_FAILURE", "paused"); LogVerificationCycleFailed(logger, "CHZ_WORKER_UNEXPECTED_FAILURE");
            }
            // Every path through the cycle waits here before looping, including after errors.
            await DelaySafelyAsync(nextDelay, stoppingToken);
        }
    }

    private async Task DelaySafelyAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // Uses the injected TimeProvider, so the wait follows that clock. Cancellation is
        // swallowed only when the token itself was cancelled, so shutdown ends the wait quietly
        // and the loop condition exits.
        try { await Task.Delay(delay, timeProvider, cancellationToken); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }

    /// <summary>
    /// Checks that the six session and policy codes count as wait states and that a lease binding
    /// rejection does not. A rejection has to open the circuit instead of being waited out.
    /// </summary>
    internal static bool RunStartupWaitStateSelfTest() =>
        IsExpectedSessionWaitState("POLICY_REQUIRED") && IsExpectedSessionWaitState("POLICY_REJECTED") &&
        IsExpectedSessionWaitState("UPDATE_REQUIRED") && IsExpectedSessionWaitState("PRODUCTION_SESSION_NOT_AVAILABLE") && IsExpectedSessionWaitState("TRUE_API_SESSION_NOT_AVAILABLE") &&
        IsExpectedSessionWaitState("CHZ_SESSION_AUTHORITY_CHECK_REQUIRED") &&
        !IsExpectedSessionWaitState("CHZ_AGENT_LEASE_BINDING_REJECTED");

    /// <summary>
    /// Pins the backoff curve for a 5 second poll (1→5s, 2→10s, 4→40s, 8→cap) together with the
    /// timeout bounds.
    /// </summary>
    internal static bool RunTimingSafetySelfTest() =>
        ServerRequestTimeout >= TimeSpan.FromSeconds(45) && ServerRequestTimeout < TimeSpan.FromMinutes(1) &&
        GetTransientRetryDelay(TimeSpan.FromSeconds(5), 1) == TimeSpan.FromSeconds(5) &&
        GetTransientRetryDelay(TimeSpan.FromSeconds(5), 2) == TimeSpan.FromSeconds(10) &&
        GetTransientRetryDelay(TimeSpan.FromSeconds(5), 4) == TimeSpan.FromSeconds(40) &&
        GetTransientRetryDelay(TimeSpan.FromSeconds(5), 8) == MaximumTransientRetryDelay;

    internal static bool RunServerFailureClassificationSelfTest()
    {
        string[] retryable =
        [
            "CHZ_AGENT_SERVER_UNAVAILABLE", "CHZ_AGENT_SERVER_HTTP_408", "CHZ_AGENT_SERVER_HTTP_429",
            "CHZ_AGENT_SERVER_HTTP_502", "CHZ_AGENT_SERVER_HTTP_503", "CHZ_AGENT_SERVER_HTTP_504"
        ];
        // Besides the retryable list, this checks the ordering in GetServerResponseFailureCode. A
        // foreign URI fails even with 200, and a non-JSON body fails only when the status is
        // otherwise acceptable (a 502 with text/html still reports 502).
        return retryable.All(IsTransientServerFailure) &&
            !IsTransientServerFailure("CHZ_AGENT_UNAUTHORIZED") &&
            !IsTransientServerFailure("CHZ_AGENT_SERVER_ROUTE_MISMATCH") &&
            GetServerResponseFailureCode(HttpStatusCode.OK, DefaultClaimEndpoint, DefaultClaimEndpoint, "application/json") is null &&
            GetServerResponseFailureCode(HttpStatusCode.BadGateway, DefaultClaimEndpoint, DefaultClaimEndpoint, "text/html") == "CHZ_AGENT_SERVER_HTTP_502" &&
            GetServerResponseFailureCode(HttpStatusCode.ServiceUnavailable, DefaultClaimEndpoint, DefaultClaimEndpoint, "application/json") == "CHZ_AGENT_SERVER_HTTP_503" &&
            GetServerResponseFailureCode(HttpStatusCode.Unauthorized, DefaultClaimEndpoint, DefaultClaimEndpoint, "application/json") == "CHZ_AGENT_UNAUTHORIZED" &&
            GetServerResponseFailureCode(HttpStatusCode.Locked, DefaultClaimEndpoint, DefaultClaimEndpoint, "application/json") == "CHZ_AGENT_PRODUCTION_VERIFICATION_DISABLED" &&
            GetServerResponseFailureCode(HttpStatusCode.OK, DefaultClaimEndpoint, new Uri("https://invalid.example/"), "application/json") == "CHZ_AGENT_SERVER_ROUTE_MISMATCH" &&
            GetServerResponseFailureCode(HttpStatusCode.OK, DefaultClaimEndpoint, DefaultClaimEndpoint, "text/html") == "CHZ_AGENT_SERVER_RESPONSE_INVALID";
    }

    /// <summary>
    /// Each tuple holds a normalized classification, the expected outcome and the expected safe
    /// code. The final check also requires the shared contract to accept the pair.
    /// </summary>
    internal static bool RunCompletionContractSelfTest()
    {
        var cases = new[]
        {
            (NormalizeResult(new TrueApiVerificationResult(TrueApiVerificationOutcome.Verified, "CHZ_CRYPTO_TAIL_VERIFIED")), "verified", "CHZ_CODE_VERIFIED"),
            (NormalizeResult(new TrueApiVerificationResult(TrueApiVerificationOutcome.Rejected, "CHZ_CRYPTO_TAIL_REJECTED")), "rejected", "CHZ_CODE_REJECTED"),
            (NormalizeResult(new TrueApiVerificationResult(TrueApiVerificationOutcome.Ambiguous, "CHZ_VERIFICATION_RESPONSE_AMBIGUOUS")), "retryable", "CHZ_RESPONSE_INDETERMINATE"),
            (NormalizeFailure("TRUE_API_RETRYABLE_UPSTREAM_ERROR"), "retryable", "CHZ_NETWORK_UNAVAILABLE")
        };
        return cases.All(item => item.Item1.Outcome == item.Item2 && item.Item1.SafeResultCode == item.Item3 &&
            JalvaRa.Shared.Chz.ChzCompletionCodeContract.IsAllowed(item.Item1.Outcome, item.Item1.SafeResultCode));
    }

    /// <summary>
    /// Codes meaning the session, policy or update state is not ready yet. ExecuteAsync treats
    /// these as waiting instead of pausing the worker.
    /// </summary>
    private static bool IsExpectedSessionWaitState(string code) =>
        code is "POLICY_REQUIRED" or "POLICY_REJECTED" or "UPDATE_REQUIRED" or "PRODUCTION_SESSION_NOT_AVAILABLE" or
            "CHZ_SESSION_AUTHORITY_CHECK_REQUIRED" or "TRUE_API_SESSION_NOT_AVAILABLE";

    /// <summary>
    /// Only these codes get exponential backoff. Unauthorized, forbidden, route mismatch and the
    /// other server codes open the circuit instead.
    /// </summary>
    private static bool IsTransientServerFailure(string code) =>
        code is "CHZ_AGENT_SERVER_UNAVAILABLE" or "CHZ_AGENT_SERVER_HTTP_408" or
            "CHZ_AGENT_SERVER_HTTP_429" or "CHZ_AGENT_SERVER_HTTP_502" or "CHZ_AGENT_SERVER_HTTP_503" or
            "CHZ_AGENT_SERVER_HTTP_504";

    /// <summary>
    /// The base is the poll interval but at least 2 seconds, doubled once per failure after the
    /// first up to 16×, and capped at MaximumTransientRetryDelay. A zero count clamps to exponent
    /// 0.
    /// </summary>
    private static TimeSpan GetTransientRetryDelay(TimeSpan pollInterval, int consecutiveFailures)
    {
        var baseSeconds = Math.Max(2D, pollInterval.TotalSeconds);
        var exponent = Math.Clamp(consecutiveFailures - 1, 0, 4);
        var seconds = Math.Min(MaximumTransientRetryDelay.TotalSeconds, baseSeconds * (1 << exponent));
        return TimeSpan.FromSeconds(seconds);
    }

    private async Task ProcessOneAsync(CancellationToken cancellationToken)
    {
        // Captured once and compared again just before the token copy, which detects a session
        // change during the claim await.
        var session = stateMachine.GetProductionSessionBinding();
        // Paired mode needs a transport identity and throws DEVICE_NOT_PAIRED when pairing is
        // absent or returns null. In unpaired mode identity stays null, which selects the agent
        // endpoints and the token file. The identity is disposed when the cycle ends.
        using var identity = options.UsePairedDevice
            ? pairing?.ReadTransportIdentity() ?? throw new ChzVerificationWorkerException("DEVICE_NOT_PAIRED")
            : null;
        // Vault errors are rethrown under the same code so the loop's code-based handling applies.
        // For example, CHZ_SESSION_AUTHORITY_CHECK_REQUIRED becomes a wait, not a pause.
        try { vault.RequireFreshAuthority(session.SessionId); }
        catch (TrueApiSessionVaultException exception) { throw new ChzVerificationWorkerException(exception.Code); }
        telemetry.RecordClaimRequest();
        using var lease = await ClaimAsync(session.LegalEntityId, identity, cancellationToken);
        // A 204 from the claim endpoint means no work. The status goes idle and no retry delay is
        // set.
        if (lease is null) { telemetry.SetStatus("idle", "CHZ_QUEUE_EMPTY"); return; }
        telemetry.RecordLeaseReceived();
        // The lease must belong to the session's legal entity and must not have expired yet.
        // Otherwise the rejection code is neither a wait nor transient, so the circuit opens.
        if (lease.LegalEntityId != session.LegalEntityId || lease.LeaseExpiresAtUtc <= timeProvider.GetUtcNow())
            throw new ChzVerificationWorkerException("CHZ_AGENT_LEASE_BINDING_REJECTED");
        byte[] token;
        try
        {
            // Record comparison with the earlier snapshot. If the binding changed while the claim
            // was awaited, the cycle stops before any token is copied and the claimed lease is not
            // completed.
            if (stateMachine.GetProductionSessionBinding() != session)
                throw new ChzVerificationWorkerException("PRODUCTION_SESSION_NOT_AVAILABLE");
            token = vault.CopyTokenForVerification(session.SessionId, session.TenantId, session.LegalEntityId);
        }
        catch (TrueApiSessionVaultException exception) { throw new ChzVerificationWorkerException(exception.Code); }
        var markingCode = lease.CopyMarkingCode();
        JalvaRa.Shared.Chz.ChzCompletionClassification classification;
        try
        {
            telemetry.SetStatus("verifying", "TRUE_API_REQUEST_PENDING");
            try
            {
                // Transport failures of type TrueApiVerificationException become a classification
                // instead of failing the cycle, so the lease is still completed. Any other
                // exception skips completion.
                var verificationResult = await verificationTransport.VerifySingleAsync(markingCode, token, cancellationToken);
                telemetry.RecordTrueApiResult(verificationResult.SafeResultCode);
                classification = NormalizeResult(verificationResult);
            }
            catch (TrueApiVerificationException exception)
            {
                telemetry.RecordTrueApiResult(exception.SafeCode);
                classification = NormalizeFailure(exception.SafeCode);
            }
        }
        finally
        {
            // Both copies are wiped whether verification succeeded, was classified as a failure or
            // threw, and always before completion, which sends only the outcome and safe code.
            CryptographicOperations.ZeroMemory(markingCode);
            CryptographicOperations.ZeroMemory(token);
        }
        await CompleteAsync(lease, classification.Outcome, classification.SafeResultCode, identity, cancellationToken);
        // Ambiguous responses and retryable upstream errors both normalize to "retryable", as the
        // completion self-test shows.
        if (string.Equals(classification.Outcome, "retryable", StringComparison.Ordinal))
        {
            // Example: three consecutive retryable results give streak 3 and a 5 minute delay. A
            // fifth keeps the streak at 4 and waits 15 minutes.
            chzRetryStreak = Math.Min(chzRetryStreak + 1, ChzRetryDelays.Length);
            chzRetryDelay = ChzRetryDelays[chzRetryStreak - 1];
            telemetry.RecordChzRetry(classification.SafeResultCode);
            return;
        }
        // A definitive outcome ends the retry streak, so the next retryable result starts again at
        // 1 minute.
        chzRetryStreak = 0; telemetry.SetStatus("completed", classification.SafeResultCode);
    }

    internal static bool RunChzRetrySelfTest() =>
        ChzRetryDelays.AsSpan().SequenceEqual([TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15)]);

    /// <summary>
    /// Any outcome other than Verified or Rejected is passed as "ambiguous". The shared contract
    /// then decides the final pair, for example ambiguous → retryable/CHZ_RESPONSE_INDETERMINATE.
    /// </summary>
    private static JalvaRa.Shared.Chz.ChzCompletionClassification NormalizeResult(TrueApiVerificationResult result)
    {
        var outcome = result.Outcome switch
        {
            TrueApiVerificationOutcome.Verified => "verified",
            TrueApiVerificationOutcome.Rejected => "rejected",
            _ => "ambiguous"
        };
        return JalvaRa.Shared.Chz.ChzCompletionCodeContract.NormalizeTrueApiResult(outcome, result.SafeResultCode);
    }

    private static JalvaRa.Shared.Chz.ChzCompletionClassification NormalizeFailure(string safeCode) =>
        JalvaRa.Shared.Chz.ChzCompletionCodeContract.NormalizeTrueApiFailure(safeCode);

    private async Task<ChzVerificationLease?> ClaimAsync(Guid legalEntityId, PairedDeviceToken? identity, CancellationToken cancellationToken)
    {
        // Paired identities use the device claim route and their own workstation id. Otherwise the
        // agent route and the configured workstation id are used.
        var endpoint = identity is null ? ClaimEndpoint : new Uri(options.ServerBaseAddress, "api/v1/devices/chz/jobs/claim");
        var workstation = identity?.WorkstationId ?? options.WorkstationId;
        // Only the paired body includes the legal entity. The agent body carries just the
        // workstation id.
        using var request = CreateAuthenticatedRequest(HttpMethod.Post, endpoint,
            identity is null
                ? JsonContent.Create(new { WorkstationId = workstation })
                : JsonContent.Create(new { WorkstationId = workstation, LegalEntityId = legalEntityId }),
            identity);
        // The preference header and its counter are used only for paired claims.
        if (identity is not null)
            request.Headers.Add("X-VELRINIX-Queue-Prefer", Interlocked.Increment(ref claimPreference) % 2 == 0 ? "ozon" : "wb");
        using var response = await SendServerAsync(request, cancellationToken);
        // Checked before validation, because ValidateServerResponse accepts only 200 and would
        // report 204 as CHZ_AGENT_SERVER_REJECTED.
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        ValidateServerResponse(response, endpoint);
        // The body is read under the contract's size limit and wiped after parsing, whether Parse
        // returns or throws. Parse also receives the workstation id, the current time and whether
        // the claim was paired.
        var payload = await ReadBoundedAsync(response.Content, ChzVerificationLeaseContract.MaximumResponseBytes, cancellationToken);
        try { return ChzVerificationLeaseContract.Parse(payload, workstation, timeProvider.GetUtcNow(), identity is not null); }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    private async Task CompleteAsync(
        ChzVerificationLease lease, string outcome, string safeResultCode,
        PairedDeviceToken? identity, CancellationToken cancellationToken)
    {
        // The completion route follows the same paired or agent split as the claim.
        var endpoint = identity is null ? CompleteEndpoint : new Uri(options.ServerBaseAddress,
            "api/v1/devices/chz/jobs/complete");
        // A unit-scoped lease can only be completed in paired mode and uses its own route. In
        // agent mode it is refused as an invalid lease.
        if (lease.OzonUnit is not null)
        {
            if (identity is null) throw new ChzVerificationWorkerException("CHZ_AGENT_LEASE_INVALID");
            endpoint = new Uri(options.ServerBaseAddress, "api/v1/devices/chz/ozon/jobs/complete");
        }
        var workstation = identity?.WorkstationId ?? options.WorkstationId;
        // Three body shapes: agent mode, paired, and paired with the unit's ScopeId. Each one
        // carries the lease id and token back to the server.
        var completionContent = identity is null
            ? JsonContent.Create(new
            {
                lease.VerificationId, lease.LeaseToken, WorkstationId = workstation,
                Outcome = outcome, SafeResultCode = safeResultCode
            })
            : lease.OzonUnit is null
                ? JsonContent.Create(new
                {
                    lease.VerificationId, lease.LeaseToken, WorkstationId = workstation, lease.LegalEntityId,
                    Outcome = outcome, SafeResultCode = safeResultCode
                })
                : JsonContent.Create(new
                {
                    lease.VerificationId, lease.LeaseToken, WorkstationId = workstation, lease.LegalEntityId,
                    lease.OzonUnit.ScopeId, Outcome = outcome, SafeResultCode = safeResultCode
                });
        using var request = CreateAuthenticatedRequest(HttpMethod.Post, endpoint, completionContent, identity);
        telemetry.RecordCompletionRequest();
        using var response = await SendServerAsync(request, cancellationToken);
        ValidateServerResponse(response, endpoint);
        // The completion response is small, so it is capped at 4096 bytes.
        var payload = await ReadBoundedAsync(response.Content, 4096, cancellationToken);
        try
        {
            // Strict parsing, with trailing commas and comments disallowed and depth limited to 4,
            // so malformed bodies surface as JsonException.
            using var document = JsonDocument.Parse(payload, new JsonDocumentOptions
            {
                AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 4
            });
            var root = document.RootElement;
            // The response must be an object whose schema matches the lease kind, whose
            // verificationId equals this lease's id, and whose markingCodeExposed is literally
            // false. A missing property or any other value fails completion.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.String ||
                schema.GetString() != (lease.OzonUnit is null
                    ? "jalvara.chz-agent-completion.v1"
                    : "jalvara.ozon-chz-agent-completion.v1") ||
                !root.TryGetProperty("verificationId", out var responseId) || !responseId.TryGetGuid(out var completedId) ||
                completedId != lease.VerificationId ||
                !root.TryGetProperty("markingCodeExposed", out var exposed) ||
                exposed.ValueKind != JsonValueKind.False)
                throw new ChzVerificationWorkerException("CHZ_AGENT_COMPLETION_RESPONSE_INVALID");
        }
        catch (JsonException) { throw new ChzVerificationWorkerException("CHZ_AGENT_COMPLETION_RESPONSE_INVALID"); }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    private HttpRequestMessage CreateAuthenticatedRequest(
        HttpMethod method, Uri endpoint, HttpContent content, PairedDeviceToken? identity = null)
    {
        // Token bytes come from the paired identity or the device-token file. They are wiped in
        // finally once the Authorization header string has been built from them.
        var token = identity?.PolicyKey() ?? ReadDeviceToken();
        try
        {
            var request = new HttpRequestMessage(method, endpoint);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Encoding.UTF8.GetString(token));
            VelrinixServerRequestContract.Apply(request);
            // Paired requests announce the unit protocol, matching the unit-aware request bodies.
            if (identity is not null)
                request.Headers.TryAddWithoutValidation("X-VELRINIX-Chz-Protocol", "ozon-unit-v1");
            request.Content = content;
            return request;
        }
        finally { CryptographicOperations.ZeroMemory(token); }
    }

    private async Task<HttpResponseMessage> SendServerAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Headers-only completion lets ReadBoundedAsync stream and cap the body. Connection
        // errors, the 45 second timeout and cancellation all become the transient
        // CHZ_AGENT_SERVER_UNAVAILABLE.
        try { return await serverClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        { throw new ChzVerificationWorkerException("CHZ_AGENT_SERVER_UNAVAILABLE"); }
    }

    private static void ValidateServerResponse(HttpResponseMessage response, Uri endpoint)
    {
        // The URI the handler actually requested is compared with the endpoint the worker built.
        var failureCode = GetServerResponseFailureCode(
            response.StatusCode, endpoint, response.RequestMessage?.RequestUri,
            response.Content.Headers.ContentType?.MediaType);
        if (failureCode is not null)
            throw new ChzVerificationWorkerException(failureCode);
    }

    private static string? GetServerResponseFailureCode(
        HttpStatusCode statusCode, Uri expectedEndpoint, Uri? actualEndpoint, string? mediaType)
    {
        // Uri equality. A null actual URI also counts as a mismatch, and this check runs before
        // the status code.
        if (actualEndpoint != expectedEndpoint)
            return "CHZ_AGENT_SERVER_ROUTE_MISMATCH";
        // Only 200 passes. Other success codes such as 201 fall to CHZ_AGENT_SERVER_REJECTED.
        var failureCode = statusCode switch
        {
            HttpStatusCode.RequestTimeout => "CHZ_AGENT_SERVER_HTTP_408",
            HttpStatusCode.TooManyRequests => "CHZ_AGENT_SERVER_HTTP_429",
            HttpStatusCode.BadGateway => "CHZ_AGENT_SERVER_HTTP_502",
            HttpStatusCode.ServiceUnavailable => "CHZ_AGENT_SERVER_HTTP_503",
            HttpStatusCode.GatewayTimeout => "CHZ_AGENT_SERVER_HTTP_504",
            HttpStatusCode.Unauthorized => "CHZ_AGENT_UNAUTHORIZED",
            HttpStatusCode.Forbidden => "CHZ_AGENT_FORBIDDEN",
            HttpStatusCode.Locked => "CHZ_AGENT_PRODUCTION_VERIFICATION_DISABLED",
            HttpStatusCode.OK => null,
            _ => "CHZ_AGENT_SERVER_REJECTED"
        };
        if (failureCode is not null)
            return failureCode;
        // Exact, case-sensitive media-type match. A missing Content-Type counts as invalid.
        return mediaType == "application/json" ? null : "CHZ_AGENT_SERVER_RESPONSE_INVALID";
    }

    private void ValidateConfiguration()
    {
        // Paired mode skips the workstation and token-file checks because the identity supplies
        // both.
        if (options.UsePairedDevice)
        {
            if (pairing is null || !VelrinixServerAddresses.IsAllowed(options.ServerBaseAddress) ||
                options.PollInterval < TimeSpan.FromSeconds(2) || options.PollInterval > TimeSpan.FromMinutes(1))
                throw new InvalidOperationException("Paired verification-worker configuration is invalid.");
            return;
        }
        // The workstation id must be 3 to 128 characters of lowercase letters, digits, underscore
        // or hyphen, so "ws-01" passes and "WS01" fails. The token path must be fully qualified
        // and single-line.
        if (!VelrinixServerAddresses.IsAllowed(options.ServerBaseAddress) ||
            options.PollInterval < TimeSpan.FromSeconds(2) || options.PollInterval > TimeSpan.FromMinutes(1) ||
            options.WorkstationId is null || options.WorkstationId.Length is < 3 or > 128 ||
            options.WorkstationId.Any(character => character is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-')) ||
            string.IsNullOrWhiteSpace(options.DeviceTokenFilePath) ||
            !Path.IsPathFullyQualified(options.DeviceTokenFilePath) ||
            options.DeviceTokenFilePath.Any(character => character is '\n' or '\r'))
            throw new InvalidOperationException("CHZ verification-worker configuration is invalid.");
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int maximumBytes, CancellationToken cancellationToken)
    {
        // The stream and MemoryStream are disposed on every path, including the size-limit throw.
        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        var destination = new MemoryStream();
        try
        {
            // The rented buffer may be longer than 4096, and each read fills up to its full
            // length.
            var buffer = ArrayPool<byte>.Shared.Rent(4096);
            try
            {
                while (true)
                {
                    var read = await stream.ReadAsync(buffer, cancellationToken);
                    if (read == 0) return destination.ToArray();
                    // Checked before writing, so the total never exceeds the limit. For example,
                    // with a 4096 limit, 4000 bytes then a 200-byte read gives 4200 and throws.
                    if (destination.Length + read > maximumBytes)
                        throw new ChzVerificationWorkerException("CHZ_AGENT_RESPONSE_TOO_LARGE");
                    destination.Write(buffer, 0, read);
                }
            }
            finally
            {
                // Wiped before returning to the shared pool so that response bytes do not reach
                // the pool's next renter.
                CryptographicOperations.ZeroMemory(buffer);
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        finally { await destination.DisposeAsync(); }
    }

    /// <summary>
    /// Disposes the client, and through it the owned handler, before the base service.
    /// </summary>
    public override void Dispose() { serverClient.Dispose(); base.Dispose(); }

    /// <summary>
    /// Source-generated warning that logs only the failure code.
    /// </summary>
    [LoggerMessage(EventId = 7101, Level = LogLevel.Warning, Message = "CHZ verification cycle failed with code {Code}.")]
    private static partial void LogVerificationCycleFailed(ILogger logger, string code);
}
