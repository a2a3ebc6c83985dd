/*
 * Runs one withdrawal through signing, True API submission and outcome reporting, and refreshes
 * readbacks in the background. WithdrawalReadbackWorker calls RefreshReadbacksAsync on the client
 * every 30 seconds. SubmitAsync runs under a gate that it tries without waiting. It attests the
 * browser challenge with the vault's session and posts the receipt to complete-signing. It then
 * claims the signed package, checks it against the claim, submits it once through the transport
 * and delivers the outcome. Result turns the delivery answer into the status returned to the
 * caller.
 */
using JalvaRa.Workstation;
namespace JalvaRa.Workstation.Agent.Services;
/// <summary>
/// Identifies the document revision and certificate the browser asked to sign; OwnerInn, Kpp and
/// FiasId are posted with the receipt rather than attested in it.
/// </summary>
internal sealed record WithdrawalBrowserChallenge(
    Guid Nonce,
    Guid TenantId,
    Guid DeviceId,
    Guid OwnerId,
    Guid EmployeeId,
    Guid DocumentId,
    long Revision,
    string CertificateSha256,
    DateTimeOffset ExpiresAtUtc,
    string OwnerInn,
    string Kpp,
    Guid FiasId
);
internal sealed class WithdrawalReadbackWorker : BackgroundService
{
    private WithdrawalSubmissionClient _client;
    public WithdrawalReadbackWorker(WithdrawalSubmissionClient client)
    {
        _client = client;
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(
            30));
        // The first refresh happens only after the first 30-second period, not at startup.
        while (await timer.WaitForNextTickAsync(
            stoppingToken))
        {
            try
            {
                await _client.RefreshReadbacksAsync(
                    stoppingToken);
            }
            catch (Exception exception) when (
                exception is AgentStateException or
                PolicyBootstrapException or
                TrueApiSessionVaultException or
                TrueApiDocumentReadbackException or
                HttpRequestException or
                System.Text.Json.JsonException or
                InvalidOperationException or
                OperationCanceledException)
            {
                // Listed failures are swallowed so the next tick retries; any other exception
                // escapes the loop and ends the worker.
                if (stoppingToken.IsCancellationRequested)
                    return;
            }
        }
    }
}
internal sealed partial class WithdrawalSubmissionClient
{
    // The browser challenge, attested with the session, completes signing on the server; the claimed
    // package goes to True API once; the outcome goes back to the server.
    internal async Task<object> SubmitAsync(WithdrawalBrowserChallenge challenge, CancellationToken ct = default)
    {
        RequireEnabled();
        // A zero timeout makes a concurrent second submission fail at once with WITHDRAWAL_BUSY
        // instead of queueing behind the first.
        if (!await gate.WaitAsync(0, ct))
            throw new AgentStateException("WITHDRAWAL_BUSY", 409, false, false, 0);
        try
        {
            using var identity = pairing.ReadTransportIdentity();
            var authority = vault.GetAuthorityCheck() ?? throw new AgentStateException("WITHDRAWAL_CHZ_AUTH_REQUIRED", 409, false, false, 0);
            var binding = authority.Proof.Binding;
            // The copied credential is zeroed in the finally block whether or not attestation
            // throws.
            var key = identity.CopyCredential();
            byte[] receipt;
            try
            {
                receipt = vault.AttestDocumentSession(new JalvaRa.Shared.Devices.WithdrawalSessionReceipt(
                    challenge.Nonce, challenge.DeviceId, challenge.TenantId, challenge.OwnerId, challenge.EmployeeId,
                    challenge.DocumentId, challenge.Revision, authority.SessionId, challenge.CertificateSha256,
                    Clock.GetUtcNow(), challenge.ExpiresAtUtc), key);
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            }
            Guid scope, document, attempt;
            using (var completed = await PostAsync("complete-signing", new
            {
                receiptBase64 = Convert.ToBase64String(receipt),
                ownerInn = challenge.OwnerInn,
                kpp = challenge.Kpp,
                fiasId = challenge.FiasId
            }, identity, 4096, false, ct))
            {
                // These server-issued ids, not the challenge's, label every outcome delivered
                // below.
                scope = completed.RootElement.GetProperty("tenantId").GetGuid();
                document = completed.RootElement.GetProperty("documentId").GetGuid();
                attempt = completed.RootElement.GetProperty("attemptId").GetGuid();
            }
            System.Text.Json.JsonDocument package;
            try
            {
                package = await PostAsync("claim", new { attemptId = attempt, sessionId = authority.SessionId }, identity, 4 << 20, false, ct);
            }
            catch (Exception error) when (error is AgentStateException or HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
            {
                // A failed claim is reported as not posted with no external document id before
                // WITHDRAWAL_NOT_POSTED is thrown; the delivery answer is ignored.
                await DeliverOutcomeAsync(new PendingOutcome(scope, document, attempt, null!, "WITHDRAWAL_CHZ_NOT_POSTED"), identity, true);
                throw new AgentStateException("WITHDRAWAL_NOT_POSTED", 409, false, false, 0);
            }
            SingleUseDocumentSubmission? submission = null;
            using (package)
            {
                var root = package.RootElement;
                try
                {
                    // The package is used only if its schema, attempt, device and session all
                    // match this claim; any mismatch leaves submission null.
                    if (root.GetProperty("schemaVersion").GetString() == "jalvara.withdrawal-transport.v1"
                        && root.GetProperty("attemptId").GetGuid() == attempt
                        && root.GetProperty("deviceId").GetGuid() == identity.DeviceId
                        && root.GetProperty("sessionId").GetGuid() == authority.SessionId)
                    {
                        submission = new SingleUseDocumentSubmission(binding.TenantId, binding.LegalEntityId, attempt,
                            authority.SessionId, root.GetProperty("certificateSha256").GetString()!,
                            root.GetProperty("payloadBase64").GetBytesFromBase64(), root.GetProperty("signatureBase64").GetBytesFromBase64());
                    }
                }
                catch (Exception error) when (error is KeyNotFoundException or FormatException or InvalidOperationException)
                {
                }
            }
            // A rejected or malformed package is reported as not posted, so nothing reaches True
            // API.
            if (submission is null)
                return Result(await DeliverOutcomeAsync(new PendingOutcome(scope, document, attempt, null!, "WITHDRAWAL_CHZ_NOT_POSTED"), identity, true), null, document);
            DocumentSubmissionObservation observed;
            using (submission)
            {
                try
                {
                    // Vault and invalid-operation failures are turned into a not-posted
                    // observation, so the outcome is still delivered; other exceptions propagate
                    // without delivery.
                    observed = await transport.SubmitOnceAsync(vault, authority.SessionId, binding.TenantId, binding.LegalEntityId, submission, ct);
                }
                catch (Exception error) when (error is TrueApiSessionVaultException or InvalidOperationException)
                {
                    observed = new DocumentSubmissionObservation(null, "WITHDRAWAL_CHZ_NOT_POSTED");
                }
            }
            return Result(await DeliverOutcomeAsync(new PendingOutcome(scope, document, attempt, observed.DocumentId!, observed.SafeCode), identity, false),
                observed.DocumentId, document);
        }
        finally
        {
            // Runs on every exit, including throws, so a failed submission never leaves the gate
            // held.
            gate.Release();
        }
    }

    /// <summary>
    /// For example, released true with no external id gives "not_sent", released false with no
    /// external id gives "outcome_unknown", and any external id gives "processing". A null delivery
    /// answer throws WITHDRAWAL_RESULT_REQUIRES_RECONCILIATION before documentId is set.
    /// </summary>
    private static object Result(bool? released, string? externalId, Guid document) => new
    {
        status = released is null
            ? throw new AgentStateException("WITHDRAWAL_RESULT_REQUIRES_RECONCILIATION", 409, false, false, 0)
            : externalId is not null ? "processing" : released.Value ? "not_sent" : "outcome_unknown",
        documentId = document
    };

    // One readback or reconciliation: a missing document is deferred, rate limiting pauses the worker.
    private async Task<bool> ReadOneAsync(Guid document, DateTimeOffset now, Func<Task<bool>> read, CancellationToken ct)
    {
        try
        {
            // A read that returns false defers the document; either way true lets the caller go
            // on.
            if (!await read())
                Defer(document, now);
            return true;
        }
        catch (TrueApiDocumentReadbackException error) when (error.RetryAfter is { } wait)
        {
            // With a 30-second RetryAfter, pausedUntil becomes now plus 30 seconds, and false
            // tells the caller to stop.
            pausedUntil = now + wait;
            return false;
        }
        catch (TrueApiDocumentReadbackException)
        {
            // A readback error without RetryAfter only defers this document.
            Defer(document, now);
            return true;
        }
    }
}
