/*
 * Runs a two-step certificate-bound login in which Begin issues a challenge and a random
 * capability, and Complete consumes that one pending attempt once the browser returns a signature.
 * Begin stores only SHA-256 hashes of the capability and challenge. In production the challenge
 * comes from the transport; otherwise it is generated locally and no upstream call is made. In
 * production, Complete verifies the signer, logs in upstream, optionally checks MCHD, re-verifies
 * the signer and hands the token to the state machine with the earliest validity found. An
 * operation gate allows one Begin, Complete or scheduled run at a time, and a lock guards the
 * single pending entry. OpenScheduledAsync chains both steps using a caller-supplied signing
 * function.
 */
using System.Security.Cryptography;
using System.Text;
using JalvaRa.Workstation.Agent.Contracts;

namespace JalvaRa.Workstation.Agent.Services;

/// <summary>
/// Single atomic certificate-bound login ceremony. The sensitive challenge stays server-side;
/// only an opaque, short-lived capability leaves the agent. In no-TrueAPI mode the signature
/// contract is fully exercised locally but no upstream login or session is fabricated.
/// </summary>
internal sealed class BrowserAuthenticationCeremony : IDisposable
{
    /// <summary>
    /// Each attempt expires five minutes after Begin. In production, Complete re-checks this expiry
    /// at up to three points.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
    private readonly TimeProvider timeProvider;
    private readonly ITrueApiAuthenticationTransport transport;
    private readonly TrueApiSessionVault vault;
    private readonly AgentStateMachine stateMachine;
    private readonly ChzVerificationWorkerTelemetry verificationTelemetry;
    private readonly IAgentSignerAdmissionTransport? signerAdmission;
    private readonly TrueApiMchdTransport? mchd;
    /// <summary>
    /// `sync` guards `active`, which holds at most one pending attempt. A new Begin disposes and
    /// replaces any earlier attempt.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// With a count of one and waits of zero milliseconds, a second concurrent operation is
    /// rejected or skipped at once rather than queued.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new(1, 1);
    private CeremonyEntry? active;

    public BrowserAuthenticationCeremony(
        TimeProvider timeProvider,
        ITrueApiAuthenticationTransport transport,
        TrueApiSessionVault vault,
        AgentStateMachine stateMachine,
        ChzVerificationWorkerTelemetry verificationTelemetry,
        IAgentSignerAdmissionTransport? signerAdmission = null,
        TrueApiMchdTransport? mchd = null)
    {
        this.timeProvider = timeProvider;
        this.transport = transport;
        this.vault = vault;
        this.stateMachine = stateMachine;
        this.verificationTelemetry = verificationTelemetry;
        this.signerAdmission = signerAdmission;
        this.mchd = mchd;
    }

    internal async Task<BrowserAuthenticationChallengeResponse> BeginAsync(BeginBrowserAuthenticationRequest request, AgentAuthenticationBinding binding, CancellationToken cancellationToken)
    {
        // WaitAsync(0) returns false immediately while another Begin, Complete or scheduled run
        // holds the gate, so the caller gets 409 instead of waiting.
        if (!await operationGate.WaitAsync(0, cancellationToken))
            throw new AgentStateException("BROWSER_AUTHENTICATION_BUSY", StatusCodes.Status409Conflict, false, false, 0);
        try { return await BeginCoreAsync(request, binding, null, cancellationToken); }
        finally { operationGate.Release(); }
    }


    /// <summary>
    /// Returns null without throwing when the gate is busy, an unexpired attempt is pending, the
    /// vault already holds a session, or the window is not current. Otherwise it returns the
    /// vault's session id after Complete succeeds.
    /// </summary>
    internal async Task<Guid?> OpenScheduledAsync(ScheduledChzWindow window, DateTimeOffset certificateFrom, DateTimeOffset certificateTo, Func<string, string> sign, CancellationToken ct)
    {
        if (!await operationGate.WaitAsync(0, ct)) return null;
        Guid? id = null;
        try
        {
        // An unexpired pending attempt is left alone, because BeginCoreAsync would otherwise clear
        // it and break an interactive login in progress.
        lock (sync) if (active is { ExpiresAtUtc: var expires } && expires > timeProvider.GetUtcNow()) return null;
        if (vault.GetSnapshot().Present) return null;
        if (!window.IsCurrent(timeProvider.GetUtcNow(), window.LegalEntityId)) return null;
        var binding = stateMachine.PrepareScheduledAuthentication(window, certificateFrom, certificateTo);
            var begin = new BeginBrowserAuthenticationRequest("velrinix.workstation-agent.chz.browser-auth.begin.v1", binding.TenantId, binding.LegalEntityId, binding.CertificateSha256, null);
        var opened = await BeginCoreAsync(begin, binding, window, ct);
            // The id is recorded right after Begin so the finally block can discard this run's
            // entry if a later step returns early or throws.
            id = opened.AuthenticationAttemptId;
            // The window is checked again because time has passed during the awaited Begin.
            if (!window.IsCurrent(timeProvider.GetUtcNow(), binding.LegalEntityId)) return null;
            var signature = sign(opened.Challenge);
        ct.ThrowIfCancellationRequested();
        // Lowercase hex of the SHA-256 of the UTF-8 challenge is the form that TryDecodeSha256
        // accepts and CompleteCoreAsync compares. Both local-verification flags are set true
        // because the signing happens here.
        var digest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(opened.Challenge)));
            var completed = new CompleteBrowserAuthenticationRequest("velrinix.workstation-agent.chz.browser-auth.complete.v1", opened.AuthenticationAttemptId, opened.Capability, binding.TenantId, binding.LegalEntityId, binding.CertificateSha256, digest, signature, true, true);
        await CompleteCoreAsync(completed, binding, ct);
        return vault.GetSnapshot().SessionId;
        }
        finally
        {
        // The entry is cleared only while it is still this run's attempt, for example after the
        // lapsed-window return or when `sign` throws.
        lock (sync) if (id is not null && active?.AttemptId == id) ClearUnsafe();
        operationGate.Release();
        }
    }

    /// <summary>
    /// Checks run in order: schema, then the login grant (1 to 2048 characters, needed only for
    /// interactive production), then tenant, legal entity and fingerprint against the binding.
    /// </summary>
    private async Task<BrowserAuthenticationChallengeResponse> BeginCoreAsync(BeginBrowserAuthenticationRequest request, AgentAuthenticationBinding binding, ScheduledChzWindow? scheduled, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateSchema(request.Schema, "velrinix.workstation-agent.chz.browser-auth.begin.v1");
        if (scheduled is null && binding.ProductionEnabled && request.WorkstationLoginGrant is not { Length: > 0 and <= 2048 })
            throw new AgentStateException("WORKSTATION_UKEPS_LOGIN_REQUIRED", StatusCodes.Status403Forbidden, false, false, 0);
        // NormalizeFingerprint lowercases a valid request fingerprint before the ordinal compare,
        // so the binding's value matches only in lowercase form.
        if (request.TenantId != binding.TenantId || request.LegalEntityId != binding.LegalEntityId || !string.Equals(NormalizeFingerprint(request.CertificateSha256), binding.CertificateSha256, StringComparison.Ordinal))
            throw new AgentStateException("BROWSER_AUTHENTICATION_BINDING_REJECTED", StatusCodes.Status403Forbidden, false, false, 0);

        // 32 random bytes encode to 44 Base64 characters, including one '='. ToBase64Url trims
        // that pad to 43 characters, the exact length DecodeCapability requires.
        var capabilityBytes = RandomNumberGenerator.GetBytes(32);
        try
        {
            var attemptId = Guid.NewGuid();
            var expiresAtUtc = timeProvider.GetUtcNow().Add(Lifetime);
            var capability = ToBase64Url(capabilityBytes);
            TrueApiChallenge trueApiChallenge;
            // Set to 1 only after a successful upstream fetch. The value is echoed in the response
            // and counted again when Complete reports its total.
            var upstreamRequestsSent = 0;
            if (binding.ProductionEnabled)
            {
                // A production binding with the transport disabled fails with 503 before any
                // upstream request.
                if (!transport.Enabled)
                    throw new AgentStateException("TRUE_API_PRODUCTION_AUTH_DISABLED", StatusCodes.Status503ServiceUnavailable, false, true, 0);
                try
                {
                    trueApiChallenge = await transport.GetChallengeAsync(cancellationToken);
                    upstreamRequestsSent = 1;
                }
                catch (TrueApiAuthenticationException exception) { throw MapTransportFailure(exception, true); }
            }
            else
            {
                // No external login occurs in fake mode. A contract-only byte exercises every
                // request field and wrap/parse path without fabricating GET /auth/key data.
                var local = RandomNumberGenerator.GetBytes(32);
                // The local challenge is wrapped with the attempt id, and the random bytes are
                // zeroed once encoded.
                try { trueApiChallenge = new TrueApiChallenge(attemptId, Convert.ToBase64String(local)); }
                finally { CryptographicOperations.ZeroMemory(local); }
            }
            // Only hashes of the capability and challenge are kept. The plain capability leaves
            // solely in the response, and its bytes are zeroed in the finally block.
            var entry = new CeremonyEntry(attemptId, binding, SHA256.HashData(capabilityBytes), trueApiChallenge, SHA256.HashData(Encoding.UTF8.GetBytes(trueApiChallenge.Data)), expiresAtUtc, upstreamRequestsSent, scheduled, request.WorkstationLoginGrant);
            // Replacing under the lock disposes the previous entry, so any earlier attempt becomes
            // unusable.
            lock (sync) { ClearUnsafe(); active = entry; }
            return new BrowserAuthenticationChallengeResponse("velrinix.workstation-agent.chz.browser-auth.challenge.v1", attemptId, trueApiChallenge.Data, capability, expiresAtUtc, true, false, binding.ProductionEnabled, upstreamRequestsSent, false);
        }
        finally { CryptographicOperations.ZeroMemory(capabilityBytes); }
    }

    internal async Task<BrowserAuthenticationAcceptedResponse> CompleteAsync(CompleteBrowserAuthenticationRequest request, AgentAuthenticationBinding? currentBinding, CancellationToken cancellationToken)
    {
        if (!await operationGate.WaitAsync(0, cancellationToken))
            throw new AgentStateException("BROWSER_AUTHENTICATION_BUSY", StatusCodes.Status409Conflict, false, false, 0);
        try { return await CompleteCoreAsync(request, currentBinding, cancellationToken); }
        finally { operationGate.Release(); }
    }

    private async Task<BrowserAuthenticationAcceptedResponse> CompleteCoreAsync(CompleteBrowserAuthenticationRequest request, AgentAuthenticationBinding? currentBinding, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateSchema(request.Schema, "velrinix.workstation-agent.chz.browser-auth.complete.v1");
        CeremonyEntry ceremony;
        lock (sync)
        {
            // Taking and clearing the entry before any check makes each attempt single-use. Any
            // rejection below discards it, and the finally block zeroes its hashes, so a fresh
            // Begin is required.
            ceremony = active ?? throw new AgentStateException("BROWSER_AUTHENTICATION_ATTEMPT_NOT_FOUND", StatusCodes.Status409Conflict, false, false, 0);
            active = null; // single-use before any crypto; replay after verification also misses.
        }
        try
        {
            if (ceremony.ExpiresAtUtc <= timeProvider.GetUtcNow()) throw new AgentStateException("BROWSER_AUTHENTICATION_ATTEMPT_EXPIRED", StatusCodes.Status409Conflict, false, false, 0);
            // A null `currentBinding` never equals the stored binding and is rejected here.
            if (request.AuthenticationAttemptId != ceremony.AttemptId || request.TenantId != ceremony.Binding.TenantId || request.LegalEntityId != ceremony.Binding.LegalEntityId || currentBinding != ceremony.Binding || !string.Equals(NormalizeFingerprint(request.CertificateSha256), ceremony.Binding.CertificateSha256, StringComparison.Ordinal))
                throw new AgentStateException("BROWSER_AUTHENTICATION_BINDING_REJECTED", StatusCodes.Status403Forbidden, false, false, 0);
            var capabilityBytes = DecodeCapability(request.Capability);
            try
            {
                // The supplied capability is hashed into a stack buffer and compared in fixed time
                // with the stored hash. Both buffers are zeroed whatever the outcome.
                Span<byte> actual = stackalloc byte[32];
                SHA256.HashData(capabilityBytes, actual);
                var capabilityOk = CryptographicOperations.FixedTimeEquals(actual, ceremony.CapabilitySha256);
                CryptographicOperations.ZeroMemory(actual);
                if (!capabilityOk) throw new AgentStateException("BROWSER_AUTHENTICATION_CAPABILITY_REJECTED", StatusCodes.Status403Forbidden, false, false, 0);
            }
            finally { CryptographicOperations.ZeroMemory(capabilityBytes); }
            // The digest must be 64 hex characters that decode to the stored challenge hash; a
            // malformed value gives 400, a different one 403.
            if (!TryDecodeSha256(request.ChallengeSha256, out var digest)) throw new AgentStateException("BROWSER_AUTHENTICATION_CHALLENGE_DIGEST_INVALID", StatusCodes.Status400BadRequest, false, false, 0);
            try { if (!CryptographicOperations.FixedTimeEquals(digest, ceremony.ChallengeSha256)) throw new AgentStateException("BROWSER_AUTHENTICATION_CHALLENGE_MISMATCH", StatusCodes.Status403Forbidden, false, false, 0); }
            finally { CryptographicOperations.ZeroMemory(digest); }
            // Both flags are reported by the caller, and this method requires them to be true.
            if (!request.AttachedSignatureVerifiedLocally || !request.AttachedContentMatchesChallenge)
                throw new AgentStateException("BROWSER_AUTHENTICATION_LOCAL_VERIFICATION_REQUIRED", StatusCodes.Status400BadRequest, false, false, 0);

            if (ceremony.Binding.ProductionEnabled)
            {
                // Production completion cannot proceed without signer admission; VerifySignerAsync
                // relies on this null check.
                if (signerAdmission is null) throw new AgentStateException("CHZ_SIGNER_ADMISSION_UNAVAILABLE", StatusCodes.Status403Forbidden, false, false, 0);
                // Only an already-current private-key proof may lead to external LOGIN/AUTH.
                var localSigner = await VerifySignerAsync(ceremony, request.AttachedSignatureBase64, cancellationToken);
                // After the awaited verification, the attempt's expiry, the signer's validity and
                // the state machine's current binding are re-checked, so a lapse stops the flow
                // before any upstream login.
                if (ceremony.ExpiresAtUtc <= timeProvider.GetUtcNow() || localSigner.ValidUntilUtc <= timeProvider.GetUtcNow() || stateMachine.GetBrowserAuthenticationBinding() != ceremony.Binding)
                    throw new AgentStateException("CHZ_SIGNER_PROOF_EXPIRED", StatusCodes.Status403Forbidden, false, false, 0);
                TrueApiAuthenticationResult result;
                try { result = await transport.CompleteAsync(ceremony.TrueApiChallenge, request.AttachedSignatureBase64, ceremony.Binding.OrganisationInn, cancellationToken); }
                catch (TrueApiAuthenticationException exception) { throw MapTransportFailure(exception, true); }
                // The transport result is disposed when this block exits, including when any later
                // check throws.
                using (result)
                {
                    var authorityCheckedAt = timeProvider.GetUtcNow();
                    // The horizon starts at the signer's expiry and is narrowed to the earliest of
                    // that, the MCHD expiry and the re-verified signer's expiry. For example,
                    // 12:00, 11:30 and 12:10 give 11:30.
                    var horizon = localSigner.ValidUntilUtc;
                    if (localSigner.RequiresMchd)
                    {
                        // A signer that requires MCHD cannot be accepted without the MCHD
                        // transport.
                        if (mchd is null) throw new AgentStateException("TRUE_API_MCHD_DISABLED", StatusCodes.Status403Forbidden, false, false, 0);
                        TrueApiMchdObservation observation;
                        try
                        {
                            // MCHD failures become 403 using the exception's SafeCode, with a
                            // trailing value of 2.
                            observation = await mchd.CheckCurrentSignerAsync(result, ceremony.Binding.OrganisationInn, cancellationToken);
                            if (!observation.IsCurrentlyActive(timeProvider.GetUtcNow())) throw new AgentStateException("TRUE_API_MCHD_ACTIVE_REQUIRED", StatusCodes.Status403Forbidden, false, false, 0);
                        }
                        catch (TrueApiMchdException exception) { throw new AgentStateException(exception.SafeCode, StatusCodes.Status403Forbidden, false, true, 2); }
                        horizon = horizon < observation.ValidUntilUtc.Value ? horizon : observation.ValidUntilUtc.Value;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    // The signer is verified a second time after the upstream login. Its MCHD
                    // requirement must be unchanged, and its expiry further narrows the horizon.
                    var signer = await VerifySignerAsync(ceremony, request.AttachedSignatureBase64, cancellationToken);
                    if (signer.RequiresMchd != localSigner.RequiresMchd) throw new AgentStateException("CHZ_SIGNER_PROOF_CHANGED", StatusCodes.Status403Forbidden, false, false, 0);
                    horizon = horizon < signer.ValidUntilUtc ? horizon : signer.ValidUntilUtc;
                    if (ceremony.ExpiresAtUtc <= timeProvider.GetUtcNow() || horizon <= timeProvider.GetUtcNow()) throw new AgentStateException("CHZ_SIGNER_PROOF_EXPIRED", StatusCodes.Status403Forbidden, false, false, 0);
                    var scheduled = ceremony.Scheduled;
                    if (scheduled is not null)
                    {
                        // A scheduled session needs a schedule expiry from the signer that does
                        // not exceed the window end. The window copy carries that expiry into the
                        // session.
                        if (signer.ScheduleValidUntilUtc is not { } revalidUntil || revalidUntil > scheduled.EndUtc)
                            throw new AgentStateException("CHZ_SCHEDULE_ACCESS_DENIED", StatusCodes.Status403Forbidden, false, false, 0);
                        scheduled = scheduled with { ValidUntilUtc = revalidUntil };
                    }
                    // The token is moved into the vault by ReplaceProductionSession, and telemetry
                    // resumes only after that succeeds. Vault failures become 500.
                    var token = result.TakeTokenForVault();
                    try { stateMachine.ReplaceProductionSession(ceremony.Binding, vault, token, horizon, new SessionAuthorityProof(ceremony.Binding, ceremony.TrueApiChallenge.Data, request.AttachedSignatureBase64, localSigner.RequiresMchd, authorityCheckedAt, scheduled?.Revision, signer.RecheckTicket), scheduled); verificationTelemetry.TryResumeAfterAuthentication(); }
                    catch (TrueApiSessionVaultException exception) { throw new AgentStateException(exception.Code, StatusCodes.Status500InternalServerError, false, true, 1); }
                }
                // The count adds the challenge fetch, the login and, when required, the MCHD
                // check; for example 1 + 1 + 1 = 3. Signer verifications are not counted.
                return new BrowserAuthenticationAcceptedResponse("velrinix.workstation-agent.chz.browser-auth.accepted.v1", ceremony.AttemptId, "AUTH_SUCCEEDED", true, true, true, true, true, false, false, true, ceremony.UpstreamRequestsSent + 1 + (localSigner.RequiresMchd ? 1 : 0), false);
            }
            // Outside production, the sign-in payload is built only to exercise the contract and
            // is then zeroed without being sent. A TrueApiAuthenticationException raised while
            // building it is reported as BROWSER_AUTHENTICATION_SIGNATURE_INVALID (400).
            var signInRequest = TrueApiAuthenticationContract.CreateSignInRequest(ceremony.TrueApiChallenge, request.AttachedSignatureBase64, ceremony.Binding.OrganisationInn);
            CryptographicOperations.ZeroMemory(signInRequest);
            return new BrowserAuthenticationAcceptedResponse("velrinix.workstation-agent.chz.browser-auth.accepted.v1", ceremony.AttemptId, "SIGNATURE_CONTRACT_ACCEPTED_NO_TRUE_API_CALL", true, true, true, true, false, false, false, false, 0, false);
        }
        catch (TrueApiAuthenticationException) { throw new AgentStateException("BROWSER_AUTHENTICATION_SIGNATURE_INVALID", StatusCodes.Status400BadRequest, false, false, 0); }
        finally { ceremony.Dispose(); }
    }

    /// <summary>
    /// Zeroes and drops any pending attempt.
    /// </summary>
    public void Dispose() { lock (sync) ClearUnsafe(); }


    /// <summary>
    /// Callers must hold `sync`.
    /// </summary>
    private void ClearUnsafe() { active?.Dispose(); active = null; }

    /// <summary>
    /// Only the 43-character Base64url alphabet form produced by ToBase64Url passes. It is mapped
    /// back to standard Base64 and given its single '=' pad, which decodes to 32 bytes. Every
    /// malformed input gets the same 403 as a wrong capability.
    /// </summary>
    private static byte[] DecodeCapability(string? value)
    {
        if (value is not { Length: 43 } || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')))
            throw new AgentStateException("BROWSER_AUTHENTICATION_CAPABILITY_REJECTED", StatusCodes.Status403Forbidden, false, false, 0);
        try { return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "="); }
        catch (FormatException) { throw new AgentStateException("BROWSER_AUTHENTICATION_CAPABILITY_REJECTED", StatusCodes.Status403Forbidden, false, false, 0); }
    }

    /// <summary>
    /// Accepts 64 hex digits in either case, producing 32 bytes; on failure it returns an empty
    /// array.
    /// </summary>
    private static bool TryDecodeSha256(string? value, out byte[] bytes)
    {
        bytes = [];
        if (value is not { Length: 64 } || !value.All(char.IsAsciiHexDigit)) return false;
        try { bytes = Convert.FromHexString(value); return bytes.Length == 32; }
        catch (FormatException) { return false; }
    }
    private static string ToBase64Url(ReadOnlySpan<byte> value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string NormalizeFingerprint(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit) ? value.ToLowerInvariant() : throw new AgentStateException("CERTIFICATE_FINGERPRINT_INVALID", StatusCodes.Status400BadRequest, false, false, 0);
    private static AgentStateException MapTransportFailure(TrueApiAuthenticationException exception, bool productionEnabled)
    {
        // An unknown outcome maps to 502, a retryable failure to 503 and anything else to 400. The
        // last argument is 1 when the exception reports that an upstream request was sent.
        var status = exception.OutcomeUnknown ? StatusCodes.Status502BadGateway : exception.Retryable ? StatusCodes.Status503ServiceUnavailable : StatusCodes.Status400BadRequest;
        return new AgentStateException(exception.SafeCode, status, exception.Retryable, productionEnabled, exception.UpstreamRequestSent ? 1 : 0);
    }
    private static void ValidateSchema(string? value, string expected) { if (!string.Equals(value, expected, StringComparison.Ordinal)) throw new AgentStateException("SCHEMA_REJECTED", StatusCodes.Status400BadRequest, false, false, 0); }
    /// <summary>
    /// Interactive attempts are verified with the stored login grant, and scheduled ones with the
    /// window revision.
    /// </summary>
    private Task<FreshAgentSigner> VerifySignerAsync(CeremonyEntry ceremony, string signature, CancellationToken ct)
        => ceremony.Scheduled is null
            ? signerAdmission!.VerifyAsync(ceremony.Binding, ceremony.TrueApiChallenge.Data, signature, ct, ceremony.WorkstationLoginGrant)
            : signerAdmission!.VerifyScheduledAsync(ceremony.Binding, ceremony.TrueApiChallenge.Data, signature, ceremony.Scheduled.Revision, ct);

    /// <summary>
    /// The record owns the two hash arrays. Dispose zeroes them, and ToString is overridden so the
    /// generated record output never prints its fields.
    /// </summary>
    private sealed record CeremonyEntry(Guid AttemptId, AgentAuthenticationBinding Binding, byte[] CapabilitySha256, TrueApiChallenge TrueApiChallenge, byte[] ChallengeSha256, DateTimeOffset ExpiresAtUtc, int UpstreamRequestsSent, ScheduledChzWindow? Scheduled, string? WorkstationLoginGrant) : IDisposable
    {
        public void Dispose() { CryptographicOperations.ZeroMemory(CapabilitySha256); CryptographicOperations.ZeroMemory(ChallengeSha256); }
        public override string ToString() => "CeremonyEntry([PROTECTED AUTHENTICATION STATE])";
    }
}
