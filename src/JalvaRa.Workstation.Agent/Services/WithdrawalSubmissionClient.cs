/*
 * Carries a paired device's withdrawal work between the local authority session, the readback
 * transport and the server's withdrawal endpoints. PlacesAsync reads a place directory and keeps
 * only entries that fit the bound organisation. RefreshReadbacksAsync is the periodic pass: it
 * first resends queued outcomes, then asks the server which receipts need reading, reads a few and
 * posts their bodies back, and tries at most one reconciliation. All server calls go through Post,
 * which checks the base address, attaches the device bearer token, caps time and response size and
 * reduces failures to a fixed set of codes. Per-document deferrals and the undelivered-outcome
 * queue persist between refresh passes.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using JalvaRa.Shared.Devices;

namespace JalvaRa.Workstation.Agent.Services;

internal sealed partial class WithdrawalSubmissionClient(
    bool enabled, DevicePairingClient pairing, TrueApiSessionVault vault, HttpClient server,
    TrueApiDocumentSubmissionTransport transport, TrueApiDocumentReadbackTransport readback) : IDisposable
{
    /// <summary>
    /// Waits used by PostAsync for non-idempotent calls: three waits give at most four tries, and
    /// only busy or retry-safe refusals are retried (see Repeatable).
    /// </summary>
    private static readonly TimeSpan[] RefusedDelays = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)];
    /// <summary>
    /// Waits used by PostAsync for idempotent calls: six waits totalling 60 seconds give at most
    /// seven tries.
    /// </summary>
    private static readonly TimeSpan[] OutcomeDelays = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30)];
    /// <summary>
    /// Outcome codes that DeliverOutcomeAsync re-sends once as the unknown-outcome code when the
    /// server answers with a state conflict.
    /// </summary>
    private static readonly string[] NewOutcomeCodes =
    [
        "WITHDRAWAL_CHZ_REJECTED_INVALID",
        "WITHDRAWAL_CHZ_RATE_LIMITED",
        "WITHDRAWAL_CHZ_NOT_POSTED"
    ];
    private readonly bool enabled = enabled;
    private readonly DevicePairingClient pairing = pairing;
    private readonly TrueApiSessionVault vault = vault;
    private readonly HttpClient server = server;
    private readonly TrueApiDocumentSubmissionTransport transport = transport;
    private readonly TrueApiDocumentReadbackTransport readback = readback;
    /// <summary>
    /// Guards PlacesAsync; it is taken with a zero timeout, so a second concurrent call fails with
    /// WITHDRAWAL_BUSY instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards RefreshReadbacksAsync; a concurrent refresh returns at once without doing anything,
    /// which also keeps the deferred map and skip list under one pass at a time.
    /// </summary>
    private readonly SemaphoreSlim readGate = new(1, 1);
    /// <summary>
    /// Per document: the time before which it is not read again, and how many deferrals it has had;
    /// Defer computes both and RefreshReadbacksAsync prunes the map.
    /// </summary>
    private readonly Dictionary<Guid, (DateTimeOffset At, int Attempts)> deferred = new();
    /// <summary>
    /// Replaceable wait used between retries in PostAsync, so the backoff can be run without real
    /// delays.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;
    /// <summary>
    /// Source of "now" for refresh passes, deferral deadlines and reconciliation windows.
    /// </summary>
    internal TimeProvider Clock { get; set; } = TimeProvider.System;
    /// <summary>
    /// While the clock is before this value, a refresh pass only resends queued outcomes; MinValue
    /// means no pause.
    /// </summary>
    private DateTimeOffset pausedUntil = DateTimeOffset.MinValue;
    /// <summary>
    /// Cap on receipts read and posted in one refresh pass.
    /// </summary>
    private const int ReadsPerTick = 5;
    /// <summary>
    /// Outcomes that failed delivery, keyed by attempt id with a failure count; every access is
    /// under a lock on this dictionary because DeliverOutcomeAsync changes it.
    /// </summary>
    private readonly Dictionary<Guid, (PendingOutcome Outcome, int Attempts)> undelivered = [];
    private sealed record PendingOutcome(Guid Scope, Guid Document, Guid Attempt, string ExternalId, string Code);

    /// <summary>
    /// Returns the device id and the current authority session's binding and expiry; throws
    /// WITHDRAWAL_CHZ_AUTH_REQUIRED when the vault holds no authority check, and
    /// RequireFreshAuthority is applied before anything is returned.
    /// </summary>
    internal object Context()
    {
        RequireEnabled();
        using var token = pairing.ReadTransportIdentity();
        var authority = vault.GetAuthorityCheck() ?? throw new AgentStateException("WITHDRAWAL_CHZ_AUTH_REQUIRED", 409, false, false, 0);
        vault.RequireFreshAuthority(authority.SessionId);
        return new
        {
            deviceId = token.DeviceId,
            tenantId = authority.Proof.Binding.TenantId,
            legalEntityId = authority.Proof.Binding.LegalEntityId,
            sessionId = authority.SessionId,
            certificateSha256 = authority.Proof.Binding.CertificateSha256,
            sessionExpiresAtUtc = authority.ExpiresAtUtc
        };
    }

    /// <summary>
    /// Reads the place directory for the bound organisation and returns its usable entries; the
    /// read is refused with a busy error if another directory read is running.
    /// </summary>
    internal async Task<object> PlacesAsync(CancellationToken ct = default)
    {
        RequireEnabled();
        if (!await gate.WaitAsync(0, ct))
        {
            throw new AgentStateException("WITHDRAWAL_BUSY", 409, false, false, 0);
        }

        try
        {
            using var token = pairing.ReadTransportIdentity();
            var authority = vault.GetAuthorityCheck() ?? throw new AgentStateException("WITHDRAWAL_CHZ_AUTH_REQUIRED", 409, false, false, 0);
            var binding = authority.Proof.Binding;
            using var received = await readback.ReadModDirectoryAsync(
                vault, authority.SessionId, binding.TenantId, binding.LegalEntityId,
                binding.OrganisationInn, binding.CertificateSha256, ct);
            // Copied into an array so the plaintext can be zeroed in the finally block once
            // parsing is done.
            var bytes = received.ForTrustedProcessing().ToArray();
            try
            {
                using var document = JsonDocument.Parse(bytes);
                // Only a single, complete page is accepted: another page, a total above 1000 or
                // more than 1000 results fails the whole read rather than returning a partial
                // list. A missing property throws from GetProperty.
                if (document.RootElement.GetProperty("nextPage").ValueKind != JsonValueKind.False
                    || document.RootElement.GetProperty("total").GetInt32() > 1000
                    || document.RootElement.GetProperty("result").GetArrayLength() > 1000)
                {
                    throw new AgentStateException("WITHDRAWAL_MOD_DIRECTORY_LIMIT", 409, false, false, 0);
                }
                var entries = new List<object>();
                foreach (var entry in document.RootElement.GetProperty("result").EnumerateArray())
                {
                    // Entries for any other "inn" are dropped.
                    if (entry.GetProperty("inn").GetString() != binding.OrganisationInn)
                        continue;
                    // The entry must list the string "lp" among its product groups.
                    if (!entry.GetProperty("productGroups").EnumerateArray().Any(value =>
                            value.ValueKind == JsonValueKind.String && value.ValueEquals("lp")))
                    {
                        continue;
                    }
                    // Address must be a non-empty string of at most 1024 characters with no
                    // control characters, and fiasId must parse as a non-empty GUID; otherwise the
                    // entry is skipped.
                    if (!entry.TryGetProperty("address", out var address)
                        || address.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(address.GetString())
                        || address.GetString()!.Length > 1024 || address.GetString()!.Any(char.IsControl)
                        || !entry.TryGetProperty("fiasId", out var place)
                        || place.ValueKind != JsonValueKind.String || !place.TryGetGuid(out var fiasId) || fiasId == Guid.Empty)
                    {
                        continue;
                    }

                    // kpp is taken only when it is a string; a missing or non-string value becomes
                    // null.
                    var kpp = entry.TryGetProperty("kpp", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                    // A 10-character "inn" requires a kpp of exactly nine ASCII digits, so
                    // "12345678" is skipped; a 12-character one requires no kpp at all. Other
                    // lengths are not checked here.
                    if (binding.OrganisationInn.Length == 10 && (kpp is not { Length: 9 } || !kpp.All(char.IsAsciiDigit)))
                        continue;
                    if (binding.OrganisationInn.Length == 12 && kpp is not null)
                    {
                        continue;
                    }
                    entries.Add(new { address = address.GetString()!, fiasId, kpp });
                }
                return new { legalEntityId = binding.LegalEntityId, entries };
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// One refresh pass, in order: resend queued outcomes, stop if paused or no authority, fetch
    /// pending receipts, read up to ReadsPerTick of them, reconcile at most one continuation, then
    /// prune deferrals.
    /// </summary>
    internal async Task RefreshReadbacksAsync(CancellationToken ct = default)
    {
        RequireEnabled();
        if (!await readGate.WaitAsync(0, ct))
            return;
        try
        {
            using var identity = pairing.ReadTransportIdentity();
            PendingOutcome[] retry;
            // Snapshot under the lock, because each delivery below removes or rewrites entries in
            // the same dictionary.
            lock (undelivered)
                retry = [.. undelivered.Values.Select(entry => entry.Outcome)];
            foreach (var outcome in retry)
                await DeliverOutcomeAsync(outcome, identity, false, false);
            // Queued outcomes are resent before this check, so they still go out while paused or
            // without an authority session.
            var now = Clock.GetUtcNow();
            if (now < pausedUntil)
                return;
            var check = vault.GetAuthorityCheck();
            if (check is null)
                return;
            vault.RequireFreshAuthority(check.SessionId);
            // Documents still inside their deferral, soonest first, at most 100, are sent so the
            // server can leave them out of the list.
            var skip = deferred.Where(entry => entry.Value.At > now).OrderBy(entry => entry.Value.At).Select(entry => entry.Key).Take(100).ToArray();
            using var pending = await Post("pending", new { skip }, identity, 65536, ct);
            var items = pending.RootElement.GetProperty("receipts");
            // More than 100 receipts is treated as malformed; the exception leaves the pass, and
            // the finally block still releases readGate.
            if (items.GetArrayLength() > 100)
                throw new JsonException();
            var listed = new HashSet<Guid>();
            var done = 0;
            var binding = check.Proof.Binding;
            foreach (var item in items.EnumerateArray())
            {
                var document = item.GetProperty("documentId").GetGuid();
                // Recorded before the filters, so a receipt skipped below still counts as listed
                // and keeps its deferral in the prune at the end.
                listed.Add(document);
                var owner = item.GetProperty("legalEntityId").GetGuid();
                var certificate = item.GetProperty("certificateSha256").GetString();
                // Skipped when the receipt belongs to another legal entity or certificate than the
                // current binding, when ReadsPerTick reads are already done, or while it is
                // deferred.
                if (owner != binding.LegalEntityId || certificate != binding.CertificateSha256 || done >= ReadsPerTick || Deferred(document, now))
                {
                    continue;
                }
                done++;
                // A false result from ReadOneAsync ends the whole pass, so the continuations and
                // the deferral prune are not reached.
                if (!await ReadOneAsync(document, now, async () =>
                {
                    using var received = await this.readback.ReadAsync(vault, check.SessionId, binding.TenantId, owner,
                        item.GetProperty("remoteDocumentId").GetString()!, ct, certificate);
                    // Posts the document's body as base64; the server's answer is limited to 4096
                    // bytes and is not inspected.
                    using var posted = await Post("readback", new
                    {
                        scopeId = item.GetProperty("tenantId").GetGuid(),
                        documentId = document,
                        attemptId = item.GetProperty("receiptAttemptId").GetGuid(),
                        systemBody = Convert.ToBase64String(received.ForTrustedProcessing())
                    }, identity, 4096, ct);
                    return true;
                }, ct)) return;
            }
            var reconciled = 0;
            // Continuations are optional; a non-array or one with more than 50 items is ignored
            // altogether.
            if (pending.RootElement.TryGetProperty("continuations", out var reconcile)
                && reconcile.ValueKind == JsonValueKind.Array && reconcile.GetArrayLength() <= 50)
            {
                foreach (var item in reconcile.EnumerateArray())
                {
                    var document = item.GetProperty("documentId").GetGuid();
                    listed.Add(document);
                    var owner = item.GetProperty("legalEntityId").GetGuid();
                    var certificate = item.GetProperty("certificateSha256").GetString()!;
                    // The reconciled counter allows one reconciliation per pass; later
                    // continuations wait for the next refresh.
                    if (owner != binding.LegalEntityId || certificate != binding.CertificateSha256
                        || reconciled >= 1 || Deferred(document, now))
                    {
                        continue;
                    }
                    reconciled++;
                    if (!await ReadOneAsync(document, now, () =>
                        ReconcileAsync(item, identity, check, owner, certificate, now, ct), ct)) return;
                }
            }
            // A deferral is kept only if its document was listed this pass or was in the skip
            // list; the keys are copied first because entries are removed while iterating.
            foreach (var id in deferred.Keys.Where(id => !listed.Contains(id) && !skip.Contains(id)).ToArray())
                deferred.Remove(id);
        }
        finally
        {
            readGate.Release();
        }
    }

    /// <summary>
    /// True only while the document's deferral time is still in the future.
    /// </summary>
    private bool Deferred(Guid document, DateTimeOffset now) => deferred.TryGetValue(document, out var value) && value.At > now;

    /// <summary>
    /// Backoff is 30 × 2^attempts seconds, capped at 1800 s, with attempts capped at 10: the first
    /// deferral waits 60 s, then 120, 240, 480, 960, and from the sixth on 1800 s.
    /// </summary>
    private void Defer(Guid document, DateTimeOffset now)
    {
        var attempts = deferred.TryGetValue(document, out var value) ? Math.Min(value.Attempts + 1, 10) : 1;
        var delay = TimeSpan.FromSeconds(Math.Min(30 * Math.Pow(2, attempts), 1800));
        deferred[document] = (now + delay, attempts);
    }

    /// <summary>
    /// Lists the owner's documents around the attempt's last update and posts each candidate's body
    /// to the server until one is confirmed as matched; returns false if none match or there are no
    /// candidates, and lets read or post failures propagate.
    /// </summary>
    private async Task<bool> ReconcileAsync(JsonElement item, JalvaRa.Shared.Devices.PairedDeviceToken identity,
        SessionAuthorityCheck check, Guid owner, string certificate, DateTimeOffset now, CancellationToken ct)
    {
        var attemptStarted = item.GetProperty("updatedAtUtc").GetDateTimeOffset();
        // Window ends at the earlier of 30 minutes after the update and one minute past now; with
        // the update at 10:00 and now 10:05, the list covers 09:58 to 10:06.
        var candidateEnd = attemptStarted.AddMinutes(30) < now.AddMinutes(1) ? attemptStarted.AddMinutes(30) : now.AddMinutes(1);
        List<string> numbers;
        using (var response = await readback.ListOwnDocumentsAsync(vault, check.SessionId, check.Proof.Binding.TenantId, owner, certificate,
            attemptStarted.AddMinutes(-2), candidateEnd, ct))
        {
            // Candidates are extracted before the listing response is disposed, and the loop runs
            // only on the copied strings.
            numbers = CandidateNumbers(response.ForTrustedProcessing());
        }
        foreach (var number in numbers)
        {
            using var info = await readback.ReadAsync(vault, check.SessionId, check.Proof.Binding.TenantId,
                owner, number, ct, certificate);
            using var confirmed = await Post("reconcile", new
            {
                scopeId = item.GetProperty("tenantId").GetGuid(),
                documentId = item.GetProperty("documentId").GetGuid(),
                attemptId = item.GetProperty("receiptAttemptId").GetGuid(),
                candidateDocumentId = number,
                systemBody = Convert.ToBase64String(info.ForTrustedProcessing())
            }, identity, 4096, ct);
            if (confirmed.RootElement.TryGetProperty("matched", out var matched) && matched.ValueKind == JsonValueKind.True)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Extracts up to 20 distinct document numbers from a listing that is either a bare array or an
    /// object with a "results" array; anything else, or unparsable JSON, yields an empty list.
    /// </summary>
    internal static List<string> CandidateNumbers(ReadOnlySpan<byte> response)
    {
        var results = new List<string>();
        try
        {
            // Depth beyond 16 makes Parse throw JsonException, which ends in an empty list.
            using var document = JsonDocument.Parse(response.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
            var value = document.RootElement;
            // A root that is neither form leaves the default element, whose kind is not Array, so
            // the check below returns the empty list.
            var list = value.ValueKind == JsonValueKind.Array
                ? value
                : value.ValueKind == JsonValueKind.Object && value.TryGetProperty("results", out var wrapped) && wrapped.ValueKind == JsonValueKind.Array
                    ? wrapped : default;
            if (list.ValueKind != JsonValueKind.Array) return results;
            foreach (var candidate in list.EnumerateArray())
            {
                if (results.Count >= 20)
                    break;
                if (candidate.ValueKind == JsonValueKind.Object && candidate.TryGetProperty("number", out var number) && number.ValueKind == JsonValueKind.String)
                {
                    var text = number.GetString();
                    // Numbers must be 1 to 128 characters of ASCII letters, digits, '-' or '_';
                    // duplicates are ignored, so the 20 slots hold distinct values.
                    if (text is null || text.Length is 0 or > 128 || !text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') || results.Contains(text))
                        continue;
                    results.Add(text);
                }
            }
        }
        catch (JsonException)
        {
            results.Clear();
        }
        return results;
    }

    /// <summary>
    /// Returns true when the server changed state and reports "released", false when it changed
    /// without release or when a conflict is dropped under dropRefused, and null when a listed
    /// failure leaves the outcome queued; other exceptions propagate without queueing.
    /// </summary>
    private async Task<bool?> DeliverOutcomeAsync(PendingOutcome outcome, JalvaRa.Shared.Devices.PairedDeviceToken identity, bool dropRefused, bool repeat = true)
    {
        var code = outcome.Code;
        try
        {
            // A local function so the second attempt below picks up the replaced code.
            object body() => new
            {
                scopeId = outcome.Scope,
                documentId = outcome.Document,
                attemptId = outcome.Attempt,
                externalId = outcome.ExternalId,
                safeCode = code
            };
            JsonDocument saved;
            try
            {
                // Not cancellable by the caller; only Post's own 20-second timeout can cut a try
                // short.
                saved = await PostAsync("outcome", body(), identity, 4096, repeat, CancellationToken.None);
            }
            catch (AgentStateException first) when (first.Code == "WITHDRAWAL_STATE_CONFLICT" && code is not null && NewOutcomeCodes.Contains(code))
            {
                // A conflict on one of NewOutcomeCodes is resent once as the unknown-outcome code;
                // a failure of that resend falls to the outer handlers.
                code = "WITHDRAWAL_SUBMISSION_OUTCOME_UNKNOWN";
                saved = await PostAsync("outcome", body(), identity, 4096, repeat, CancellationToken.None);
            }
            using (saved)
            {
                // An answer without "changed": true is treated as a failed delivery and queued by
                // the handler below.
                if (saved.RootElement.GetProperty("changed").ValueKind != JsonValueKind.True)
                    throw new JsonException();
                lock (undelivered)
                    undelivered.Remove(outcome.Attempt);
                return saved.RootElement.TryGetProperty("released", out var released) && released.ValueKind == JsonValueKind.True;
            }
        }
        catch (AgentStateException error) when (dropRefused && error.Code == "WITHDRAWAL_STATE_CONFLICT")
        {
            lock (undelivered)
                undelivered.Remove(outcome.Attempt);
            return false;
        }
        catch (Exception error) when (error is AgentStateException or HttpRequestException or TaskCanceledException
            or OperationCanceledException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            lock (undelivered)
            {
                // Failures are counted per attempt id; the 50th failure discards the outcome
                // instead of queueing it again.
                var attempts = undelivered.TryGetValue(outcome.Attempt, out var value) ? value.Attempts + 1 : 1;
                if (attempts >= 50)
                    undelivered.Remove(outcome.Attempt);
                else
                    undelivered[outcome.Attempt] = (outcome, attempts);
            }
            return null;
        }
    }

    /// <summary>
    /// Calls Post until it succeeds, the wait list runs out, the token is cancelled or Repeatable
    /// rejects the error; the last exception is then rethrown. Idempotent calls take OutcomeDelays
    /// (seven tries), others RefusedDelays (four tries).
    /// </summary>
    private async Task<JsonDocument> PostAsync(string action, object body, JalvaRa.Shared.Devices.PairedDeviceToken identity, int maximum, bool idempotent, CancellationToken ct)
    {
        var delays = idempotent ? OutcomeDelays : RefusedDelays;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await Post(action, body, identity, maximum, ct);
            }
            catch (Exception error) when (attempt < delays.Length && !ct.IsCancellationRequested && Repeatable(error, idempotent))
            {
                await Delay(delays[attempt], ct);
            }
        }
    }

    /// <summary>
    /// Busy and retry-safe refusals are retried in both modes; an unclear result, transport errors,
    /// timeouts and bad JSON only when the call is idempotent; every other refusal is final.
    /// </summary>
    private static bool Repeatable(Exception error, bool idempotent) => error switch
    {
        AgentStateException { Code: "WITHDRAWAL_BUSY" or "WITHDRAWAL_RETRY_SAFE" } => true,
        AgentStateException { Code: "WITHDRAWAL_RESULT_REQUIRES_RECONCILIATION" } => idempotent,
        AgentStateException => false,
        HttpRequestException or OperationCanceledException or JsonException => idempotent,
        _ => false
    };

    /// <summary>
    /// Posts JSON to one withdrawal action with the device bearer token and returns the parsed
    /// answer. A non-200 reply becomes its mapped failure code; unexpected headers or size become
    /// the reconciliation code.
    /// </summary>
    private async Task<JsonDocument> Post(string action, object body, JalvaRa.Shared.Devices.PairedDeviceToken identity, int maximum, CancellationToken ct)
    {
        // Falls back to the primary address when the client has none, and refuses any base address
        // that fails the allow-list check.
        var baseAddress = server.BaseAddress ?? VelrinixServerAddresses.Primary;
        if (!VelrinixServerAddresses.IsAllowed(baseAddress))
        {
            throw new AgentStateException("WITHDRAWAL_SERVER_NOT_ALLOWED", 409, false, false, 0);
        }
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseAddress, "api/v1/devices/chz/withdrawals/" + action))
        {
            Content = JsonContent.Create(body)
        };
        VelrinixServerRequestContract.Apply(request);
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", identity.Encode());
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each try is capped at 20 seconds on top of the caller's token; expiry surfaces as a
        // cancellation exception, which Repeatable retries only for idempotent calls.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            using var response = await server.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (response.RequestMessage?.RequestUri == request.RequestUri && response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new AgentStateException(await ReadFailureCodeAsync(response, timeout.Token), 409, false, false, 0);
            }
            // A compressed body, a media type other than application/json, or a declared length
            // above the limit is refused before any body is read.
            if (response.RequestMessage?.RequestUri != request.RequestUri
                || response.StatusCode != System.Net.HttpStatusCode.OK
                || response.Content.Headers.ContentEncoding.Count != 0
                || response.Content.Headers.ContentType?.MediaType != "application/json"
                || response.Content.Headers.ContentLength > maximum)
            {
                throw new AgentStateException("WITHDRAWAL_RESULT_REQUIRES_RECONCILIATION", 409, false, false, 0);
            }
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            // One byte beyond the limit, so an oversize body is caught even without a
            // Content-Length: with a limit of 4096, reading 4097 bytes fails.
            var bytes = new byte[maximum + 1];
            var used = 0;
            try
            {
                while (used < bytes.Length)
                {
                    var read = await stream.ReadAsync(bytes.AsMemory(used), timeout.Token);
                    if (read == 0)
                        break;
                    used += read;
                }
                // An empty or oversize body is reported as JsonException, which the retry and
                // delivery logic treat as a malformed answer.
                if (used is 0 || used > maximum)
                    throw new JsonException();
                var reader = new Utf8JsonReader(bytes.AsSpan(0, used));
                return JsonDocument.ParseValue(ref reader);
            }
            finally
            {
                // The buffer is zeroed whether parsing succeeds or fails.
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        finally
        {
            // The token is removed from the request headers on every exit path.
            request.Headers.Authorization = null;
        }
    }

    /// <summary>
    /// Returns the server's safeCode only when it is one of the known codes listed below; wrong
    /// headers, an empty or oversize body, bad JSON or an unknown code all give the reconciliation
    /// code.
    /// </summary>
    private static async Task<string> ReadFailureCodeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // 1025 bytes so a body longer than 1024 is detected, as in Post.
        var bytes = new byte[1025];
        try
        {
            if (response.Content.Headers.ContentEncoding.Count != 0
                || response.Content.Headers.ContentType?.MediaType != "application/json"
                || response.Content.Headers.ContentLength is > 1024)
            {
                return "WITHDRAWAL_RESULT_REQUIRES_RECONCILIATION";
            }
            using var stream = await response.Content.ReadAsStreamAsync(ct);
            var used = 0;
            while (used < bytes.Length)
            {
                var read = await stream.ReadAsync(bytes.AsMemory(used), ct);
                if (read == 0)
                    break;
                used += read;
            }
            if (used == 0 || used > 1024)
                return "WITHDRAWAL_RESULT_REQUIRES_RECONCILIATION";
            using var document = JsonDocument.Parse(bytes.AsMemory(0, used));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("safeCode", out var code)
                && code.ValueKind == JsonValueKind.String
                ? code.GetString() switch
                {
                    "WITHDRAWAL_DEVICE_ACCESS_DENIED" => "WITHDRAWAL_DEVICE_ACCESS_DENIED",
                    "WITHDRAWAL_DEVICE_CLOCK_OUT_OF_SYNC" => "WITHDRAWAL_DEVICE_CLOCK_OUT_OF_SYNC",
                    "WITHDRAWAL_SIGNATURE_OR_SESSION_REJECTED" => "WITHDRAWAL_SIGNATURE_OR_SESSION_REJECTED",
                    "WITHDRAWAL_ACCESS_DENIED" => "WITHDRAWAL_ACCESS_DENIED",
                    "WITHDRAWAL_REQUEST_REJECTED" => "WITHDRAWAL_REQUEST_REJECTED",
                    "WITHDRAWAL_COMPOSITION_NOT_CURRENT" => "WITHDRAWAL_COMPOSITION_NOT_CURRENT",
                    "WITHDRAWAL_PLACE_OF_BUSINESS_NOT_CONFIRMED" => "WITHDRAWAL_PLACE_OF_BUSINESS_NOT_CONFIRMED",
                    "WITHDRAWAL_STATE_CONFLICT" => "WITHDRAWAL_STATE_CONFLICT",
                    "WITHDRAWAL_BUSY" => "WITHDRAWAL_BUSY",
                    "WITHDRAWAL_RETRY_SAFE" => "WITHDRAWAL_RETRY_SAFE",
                    "CHZ_AGENT_UNAUTHORIZED" => "CHZ_AGENT_UNAUTHORIZED",
                    _ => "WITHDRAWAL_RESULT_REQUIRES_RECONCILIATION"
                }
                : "WITHDRAWAL_RESULT_REQUIRES_RECONCILIATION";
        }
        catch (JsonException)
        {
            return "WITHDRAWAL_RESULT_REQUIRES_RECONCILIATION";
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Disabled submission reports status 404 from every public entry point that calls this.
    /// </summary>
    private void RequireEnabled()
    {
        if (!enabled)
            throw new AgentStateException("WITHDRAWAL_SUBMISSION_DISABLED", 404, false, false, 0);
    }

    /// <summary>
    /// Disposes the injected HTTP client and both transports as well as its own gates, so they must
    /// not be shared with code that outlives this client.
    /// </summary>
    public void Dispose()
    {
        server.Dispose();
        transport.Dispose();
        readback.Dispose();
        gate.Dispose();
        readGate.Dispose();
    }
}
