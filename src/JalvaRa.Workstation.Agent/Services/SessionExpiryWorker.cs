/*
 * A background loop wakes every five seconds, enforces the state machine's expirations, drops the
 * vault's session when the state machine no longer retains it, then asks the revalidator to
 * refresh authority. The self-test drives that revalidator against a hand-advanced clock, a fake
 * signer admission transport and a fake HTTP handler, and returns how many assertions passed. Its
 * scenarios share one vault, clock and set of fakes, so each step's clock advances and fake flags
 * carry into the next, and their order matters.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace JalvaRa.Workstation.Agent.Services;

internal sealed class SessionExpiryWorker(
    AgentStateMachine stateMachine,
    TrueApiSessionVault vault,
    SessionAuthorityRevalidator authority) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        // The loop ends when the stopping token cancels the tick wait.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // Expirations are enforced before the snapshot is read, so the retention check sees
            // this tick's state.
            stateMachine.EnforceExpirations();
            var snapshot = vault.GetSnapshot();
            if (snapshot.Present && !stateMachine.ShouldRetainTrueApiSession(snapshot.SessionId))
                vault.ClearIfMatches(snapshot.SessionId);
            // Refreshing runs after the clear, so a session just dropped here is not revalidated.
            await authority.RefreshIfDueAsync(stoppingToken);
        }
    }
}

internal static class SessionAuthoritySelfTest
{
    /// <summary>
    /// Any failed assertion throws InvalidOperationException naming its scenario; otherwise the
    /// count of passed assertions is returned.
    /// </summary>
    internal static async Task<int> RunAsync()
    {
        var count = 0; var clock = new Clock();
        // One binding is reused for every session, so each Replace targets the same tenant, legal
        // entity and certificate hash.
        var binding = new AgentAuthenticationBinding(10, Guid.NewGuid(), Guid.NewGuid(), "6671000000", new('a', 64), true);
        using var vault = new TrueApiSessionVault(clock);
        var signer = new Admission(clock); var handler = new Handler();
        using var mchd = TrueApiMchdTransport.CreateForSelfTest(handler, new() { Enabled = true }, clock);
        using var worker = new SessionAuthorityRevalidator(vault, signer, mchd, clock);
        var first = Session(true);

        static void Assert(bool success, string name, ref int count)
        {
            if (!success) throw new InvalidOperationException("Session authority self-test failed: " + name);
            count++;
        }
        // The token's own lifetime is one hour from the fake clock, which later scenarios use as a
        // hard end.
        static SensitiveTrueApiToken Token(ref int _, Clock clock) =>
            new(Encoding.ASCII.GetBytes("bbbbbbbb-bbbb-4ccc-8ddd-eeeeeeeeeeee"), clock.GetUtcNow().AddHours(1));
        // Each call replaces the vault's session with a new one whose proof is observed at the
        // current fake time; requiresMchd decides whether revalidation also consults the
        // delegation search.
        TrueApiSessionSnapshot Session(bool requiresMchd) => vault.Replace(
            binding.TenantId, binding.LegalEntityId, binding.CertificateSha256, Token(ref count, clock),
            clock.GetUtcNow().AddHours(1),
            new SessionAuthorityProof(binding, "synthetic-challenge", "synthetic-signature", requiresMchd, clock.GetUtcNow()));
        // Reports whether the vault will currently release the token: the copy is zeroed at once,
        // and a vault exception means authority is withheld.
        bool Verifies(TrueApiSessionSnapshot session)
        {
            try
            {
                var copy = vault.CopyTokenForVerification(session.SessionId!.Value, binding.TenantId, binding.LegalEntityId);
                CryptographicOperations.ZeroMemory(copy);
                return true;
            }
            catch (TrueApiSessionVaultException) { return false; }
        }

        Assert(Verifies(first), "initial_fresh", ref count);
        await worker.RefreshIfDueAsync();
        // Right after sign-in neither the signer nor the delegation search is called.
        Assert(signer.Calls == 0 && handler.Calls == 0, "no_early_poll", ref count);
        clock.Advance(TimeSpan.FromMinutes(4));
        await worker.RefreshIfDueAsync();
        Assert(signer.Calls == 1 && handler.Calls == 1 && Verifies(first), "active_revalidated", ref count);
        // Admission reports a two-hour expiry, yet the session keeps its original expiry.
        Assert(vault.GetSnapshot().ExpiresAtUtc == first.ExpiresAtUtc, "no_token_lifetime_extension", ref count);

        clock.Advance(TimeSpan.FromMinutes(4)); signer.Fail = true;
        await worker.RefreshIfDueAsync();
        // A failed signer check withholds the token but keeps the session.
        Assert(!Verifies(first) && vault.GetSnapshot().Present, "unavailable_pauses_but_retains", ref count);
        var calls = signer.Calls; await worker.RefreshIfDueAsync();
        // An immediate second call does not hit the signer again; the retry waits until 30 seconds
        // later.
        Assert(signer.Calls == calls, "bounded_retry", ref count);
        clock.Advance(TimeSpan.FromSeconds(30)); signer.Fail = false;
        await worker.RefreshIfDueAsync();
        Assert(Verifies(first), "retry_restores_authority", ref count);

        clock.Advance(TimeSpan.FromMinutes(5));
        // With no refresh for five minutes, the token is withheld on freshness alone.
        Assert(!Verifies(first), "freshness_expires_without_worker", ref count);
        handler.Status = "REVOKED"; await worker.RefreshIfDueAsync();
        Assert(!vault.GetSnapshot().Present && !Verifies(first), "revoked_clears_token", ref count);

        // These statuses are treated as uncertain: the session stays but the token is withheld.
        foreach (string status in new[] { "PROCESSING", "NOT_FOUND" })
        {
            var session = Session(true); handler.Status = status;
            clock.Advance(TimeSpan.FromMinutes(4)); await worker.RefreshIfDueAsync();
            Assert(vault.GetSnapshot().Present && !Verifies(session), "uncertain_status_pauses_" + status, ref count);
        }
        handler.Status = "ACTIVE";

        var leader = Session(false); signer.RequiresMchd = false; var before = handler.Calls;
        clock.Advance(TimeSpan.FromMinutes(4)); await worker.RefreshIfDueAsync();
        // A session that does not require MCHD is revalidated through admission alone, with no
        // delegation search.
        Assert(Verifies(leader) && handler.Calls == before, "leader_uses_fresh_admission_without_mchd", ref count);
        signer.RequiresMchd = true; clock.Advance(TimeSpan.FromMinutes(4)); await worker.RefreshIfDueAsync();
        // When admission starts reporting that MCHD is required for a session created without it,
        // the session is cleared.
        Assert(!vault.GetSnapshot().Present, "role_classification_change_clears", ref count);

        var old = Session(true); clock.Advance(TimeSpan.FromMinutes(4));
        signer.Pending = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The refresh for the old session is parked on the signer while a replacement session is
        // created.
        var pending = worker.RefreshIfDueAsync(); var replacement = Session(true);
        signer.Pending.SetException(new AgentStateException("CHZ_SIGNER_ADMISSION_UNAVAILABLE", 409, false));
        await pending; signer.Pending = null;
        Assert(vault.GetSnapshot().SessionId == replacement.SessionId && Verifies(replacement), "late_failure_preserves_new_session", ref count);
        // An authority update for a superseded session id returns false.
        Assert(!vault.UpdateAuthority(old.SessionId!.Value, clock.GetUtcNow(), clock.GetUtcNow().AddHours(1)), "late_success_rejected", ref count);
        vault.ClearIfMatches(old.SessionId);
        Assert(Verifies(replacement), "late_clear_preserves_new_session", ref count);
        // Observation times later than the clock or earlier than the current proof are both
        // rejected.
        Assert(!vault.UpdateAuthority(replacement.SessionId!.Value, clock.GetUtcNow().AddSeconds(1), clock.GetUtcNow().AddHours(1)), "future_observation_rejected", ref count);
        Assert(!vault.UpdateAuthority(replacement.SessionId!.Value, clock.GetUtcNow().AddSeconds(-1), clock.GetUtcNow().AddHours(1)), "older_observation_rejected", ref count);
        clock.Advance(TimeSpan.FromHours(1));
        // One hour after creation, token expiry ends the session whatever its authority.
        Assert(!Verifies(replacement) && !vault.GetSnapshot().Present, "token_expiry_still_final", ref count);

        // A session stored with no authority proof never releases its token.
        var missing = vault.Replace(binding.TenantId, binding.LegalEntityId, binding.CertificateSha256, Token(ref count, clock), null);
        Assert(!Verifies(missing), "missing_proof_denies_work", ref count);

        var unavailable = Session(true); handler.ResponseStatus = System.Net.HttpStatusCode.ServiceUnavailable;
        clock.Advance(TimeSpan.FromMinutes(4)); await worker.RefreshIfDueAsync();
        // An HTTP 503 from the delegation search pauses the session, but a later OK restores it
        // without a new sign-in.
        Assert(!Verifies(unavailable) && vault.GetSnapshot().Present, "http_failure_pauses", ref count);
        handler.ResponseStatus = System.Net.HttpStatusCode.OK;
        clock.Advance(TimeSpan.FromSeconds(30)); await worker.RefreshIfDueAsync();
        Assert(Verifies(unavailable), "http_recovery_without_signin", ref count);
        clock.Advance(TimeSpan.FromMinutes(4)); handler.ResponseStatus = System.Net.HttpStatusCode.Unauthorized;
        // A 401 from the delegation search clears the session instead of pausing it.
        await worker.RefreshIfDueAsync(); Assert(!vault.GetSnapshot().Present, "upstream_auth_failure_clears", ref count);
        handler.ResponseStatus = System.Net.HttpStatusCode.OK;

        var late = Session(true); clock.Advance(TimeSpan.FromMinutes(4));
        handler.Pending = new(TaskCreationOptions.RunContinuationsAsynchronously);
        pending = worker.RefreshIfDueAsync();
        replacement = Session(true);
        handler.Pending.SetResult();
        await pending; handler.Pending = null;
        // A delegation response that arrives after replacement leaves the new session intact and
        // does not bring back the old one.
        Assert(Verifies(replacement) && !Verifies(late), "late_mchd_success_cannot_rebind", ref count);

        clock.Advance(TimeSpan.FromMinutes(4));
        using var cancellation = new CancellationTokenSource();
        handler.Pending = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler waits on Pending with the request's token, so cancelling ends the wait.
        pending = worker.RefreshIfDueAsync(cancellation.Token);
        cancellation.Cancel();
        try
        {
            await pending;
            Assert(false, "cancel_must_propagate", ref count);
        }
        catch (OperationCanceledException) { Assert(!Verifies(replacement), "cancel_suspends_authority", ref count); }
        handler.Pending = null;
        return count;
    }

    /// <summary>
    /// Fake time starts at a fixed instant and moves only through Advance, so every scenario is
    /// deterministic.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        private DateTimeOffset now = new(2026, 9, 7, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => now;
        internal void Advance(TimeSpan value) => now += value;
    }

    private sealed class Admission(Clock clock) : IAgentSignerAdmissionTransport
    {
        internal int Calls;
        internal bool Fail;
        internal bool RequiresMchd = true;
        internal TaskCompletionSource<FreshAgentSigner>? Pending;
        /// <summary>
        /// The method is not async, so Fail throws at the call rather than returning a faulted
        /// task; Pending lets the test decide when and how admission completes.
        /// </summary>
        public Task<FreshAgentSigner> VerifyAsync(
            AgentAuthenticationBinding binding, string challenge, string signature, CancellationToken ct,
            string? workstationLoginGrant = null, string? signerRecheckTicket = null)
        {
            Calls++;
            if (Fail) throw new AgentStateException("CHZ_SIGNER_ADMISSION_UNAVAILABLE", 409, false);
            return Pending?.Task ?? Task.FromResult(new FreshAgentSigner(
                RequiresMchd, clock.GetUtcNow().AddHours(2), null, null));
        }
    }

    private sealed class Handler : HttpMessageHandler
    {
        internal int Calls;
        internal string Status = "ACTIVE";
        internal System.Net.HttpStatusCode ResponseStatus = System.Net.HttpStatusCode.OK;
        internal TaskCompletionSource? Pending;
        /// <summary>
        /// Only a POST to the delegation search route with a Bearer header is accepted and counted;
        /// the body always lists one delegation carrying Status, whatever ResponseStatus is.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri?.AbsoluteUri != "https://markirovka.crpt.ru/api/v3/true-api/mrd/delegation/search"
                || request.Method != HttpMethod.Post
                || request.Headers.Authorization?.Scheme != "Bearer")
                throw new InvalidOperationException("Unexpected synthetic route.");
            Calls++;
            if (Pending is not null) await Pending.Task.WaitAsync(cancellationToken);
            return new HttpResponseMessage(ResponseStatus)
            {
                RequestMessage = request,
                Content = JsonContent.Create(new TrueApiMchdSearchResponse(
                [
                    new TrueApiMchdDelegationDto("6671000000", Status, "2026-09-01T00:00:00.000Z", "2026-10-01T00:00:00.000Z")
                ]))
            };
        }
    }
}
