/*
 * Holds the workstation agent's lifecycle in memory: a policy is applied (mock v1 or trusted
 * production v2), then a tenant and legal entity are chosen, then a certificate, then a mock or
 * production session runs and probes are checked against it. Each non-private instance method
 * takes the sync lock. Private methods ending in Unsafe expect that lock to be held already.
 * Because C# locks are reentrant, methods such as PrepareScheduledAuthentication can call other
 * locking methods from inside the lock. Most entry points sweep expirations first, so an expired
 * policy or session is cleared before any check runs. Rejections are thrown as AgentStateException
 * with a result code and an HTTP status.
 */
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using JalvaRa.Workstation.Agent.Contracts;

namespace JalvaRa.Workstation.Agent.Services;

internal sealed partial class AgentStateMachine : IDisposable
{
    /// <summary>
    /// Hard upper bound on any shift length, in minutes. It caps the constructor's configured
    /// limit, every policy's MaximumShiftMinutes and every requested shift; 540 minutes is nine
    /// hours.
    /// </summary>
    private const int AbsoluteMaximumShiftMinutes = 540;
    /// <summary>
    /// Limits on the allowed-tenant list and on each tenant's fingerprint list.
    /// ValidateAllowedTenants enforces both, and an empty list is rejected as well.
    /// </summary>
    private const int MaximumTenantCount = 16;
    private const int MaximumCertificatesPerTenant = 16;
    /// <summary>
    /// Largest INN list a participants probe may carry.
    /// </summary>
    private const int MaximumParticipantCount = 100;

    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Lowest policy epoch this instance will ever accept, fixed at construction.
    /// </summary>
    private readonly long minimumPolicyEpoch;
    private readonly int configuredMaximumShiftMinutes;
    /// <summary>
    /// Guards every mutable field below. Every read or write of them happens while this lock is
    /// held.
    /// </summary>
    private readonly object sync = new();

    /// <summary>
    /// Current lifecycle step. Each operation checks it against the set of phases it allows, so
    /// changing a transition means updating those pattern checks too.
    /// </summary>
    private AgentPhase phase;
    /// <summary>
    /// Tracks probe progress for the current session. ClearSessionUnsafe resets it, so probes must
    /// be repeated after any new or cleared session.
    /// </summary>
    private ChzProbeStage probeStage;
    /// <summary>
    /// Starts one below minimumPolicyEpoch and is raised on each accepted policy. A new policy must
    /// carry a strictly larger epoch, which rejects replays of an epoch already seen.
    /// </summary>
    private long highestAcceptedPolicyEpoch;
    private PolicyState? policy;
    private AllowedTenantState? selectedTenant;
    private CertificateState? selectedCertificate;
    /// <summary>
    /// Certificate picked while a session may already be active. Bindings prefer it over
    /// selectedCertificate, and ActivateProductionSession promotes it to selectedCertificate and
    /// then clears it.
    /// </summary>
    private CertificateState? pendingAuthenticationCertificate;
    private SessionState? session;
    /// <summary>
    /// Token created only by StartSession for mock sessions. ClearSessionUnsafe disposes it
    /// whenever a session is cleared.
    /// </summary>
    private OpaqueInMemoryToken? opaqueToken;

    internal AgentStateMachine(TimeProvider timeProvider, long minimumPolicyEpoch, int configuredMaximumShiftMinutes)
    {
        // Both limits must be at least 1, and the configured shift limit may not exceed the
        // absolute one. For example, 600 minutes throws here.
        ArgumentOutOfRangeException.ThrowIfLessThan(minimumPolicyEpoch, 1L);
        ArgumentOutOfRangeException.ThrowIfLessThan(configuredMaximumShiftMinutes, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            configuredMaximumShiftMinutes,
            AbsoluteMaximumShiftMinutes);

        this.timeProvider = timeProvider;
        this.minimumPolicyEpoch = minimumPolicyEpoch;
        this.configuredMaximumShiftMinutes = configuredMaximumShiftMinutes;
        // With minimumPolicyEpoch 1 this becomes 0, so the first policy may carry epoch 1.
        highestAcceptedPolicyEpoch = minimumPolicyEpoch - 1L;
    }

    /// <summary>
    /// Applies a one-tenant trusted policy to a fresh instance and checks that the tenant is
    /// auto-selected. The browser context request carries no ids, so it depends entirely on that
    /// automatic selection.
    /// </summary>
    internal static bool RunTrustedSingleTenantSelectionSelfTest()
    {
        var now = DateTimeOffset.UtcNow;
        var tenantId = Guid.Parse("6d394485-bac7-4478-8ad4-167989757912");
        var legalEntityId = Guid.Parse("287effb7-1c6e-4d6c-b271-325209534a8f");
        const string certificate = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        // Uses the real system clock. The policy window below is therefore one minute in the past
        // to 30 minutes ahead, which passes the five-minute issuance skew and the ten-hour span
        // checks.
        using var stateMachine = new AgentStateMachine(TimeProvider.System, 1L, AbsoluteMaximumShiftMinutes);
        var request = new TrustedApplyPolicyRequest(
            "velrinix.workstation-agent.policy.apply.v2",
            "production",
            "warehouse-self-test",
            "0.1.0",
            1L,
            AbsoluteMaximumShiftMinutes,
            now.AddMinutes(-1),
            now.AddMinutes(30),
            [new AllowedTenantDto(tenantId, legalEntityId, "6671000000", [certificate])]);
        var accepted = stateMachine.ApplyTrustedPolicy(request, "warehouse-self-test");
        var context = stateMachine.GetBrowserAuthenticationContext(
            new BrowserAuthenticationContextRequest(
                "velrinix.workstation-agent.chz.browser-auth.context-request.v1",
                null,
                null));
        // Succeeds only if the policy was accepted, the context points at the only tenant, it
        // lists exactly the one 64-hex fingerprint, and production is enabled.
        return string.Equals(accepted.ResultCode, "TRUSTED_POLICY_ACCEPTED", StringComparison.Ordinal)
               && context.TenantId == tenantId
               && context.LegalEntityId == legalEntityId
               && context.AllowedCertificateSha256.SequenceEqual([certificate])
               && context.ProductionEnabled;
    }

    /// <summary>
    /// Lists every allowed organisation with the current legal entity, if any. productionReady is
    /// true only while a session is active. Throws if no usable policy is in place.
    /// </summary>
    internal object GetBrowserOrganizations()
    {
        lock (sync)
        {
            RequireOperationalPolicyUnsafe();
            return new
            {
                organizations = policy!.Tenants.Select(static item => new
                {
                    tenantId = item.TenantId,
                    legalEntityId = item.LegalEntityId,
                    inn = item.OrganisationInn
                }).ToArray(),
                currentLegalEntityId = selectedTenant?.LegalEntityId,
                productionReady = phase == AgentPhase.SessionActive
            };
        }
    }

    /// <summary>
    /// Exercises the signed path end to end with two legal entities under one tenant id. It signs
    /// the payload with a random HMAC-SHA256 key, verifies the envelope, selects the second entity,
    /// and re-applies the policy at a higher epoch. It then checks that an unknown legal entity and
    /// a duplicated tenant pair are both refused with the expected codes.
    /// </summary>
    internal static bool RunMultipleOrganizationsSelfTest()
    {
        var tenantId = Guid.NewGuid();
        var firstLegalEntityId = Guid.NewGuid();
        var secondLegalEntityId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        // Sixty-four 'a' characters, which passes the fingerprint format check.
        var certificate = new string('a', 64);
        using var state = new AgentStateMachine(TimeProvider.System, 1L, AbsoluteMaximumShiftMinutes);
        var request = new TrustedApplyPolicyRequest(
            "velrinix.workstation-agent.policy.apply.v2",
            "production",
            "paired-self-test",
            "0.9.0",
            1L,
            AbsoluteMaximumShiftMinutes,
            now.AddSeconds(-1),
            now.AddMinutes(10),
            [
                new AllowedTenantDto(tenantId, firstLegalEntityId, "7707083893", [certificate]),
                new AllowedTenantDto(tenantId, secondLegalEntityId, "6671000000", [certificate])
            ]);
        // Serialized with the web defaults so the verifier sees the same bytes that were signed.
        var payload = JsonSerializer.SerializeToUtf8Bytes(request, JsonSerializerOptions.Web);
        var key = RandomNumberGenerator.GetBytes(32);
        var signature = HMACSHA256.HashData(key, payload);
        var envelope = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = "jalvara.chz-agent-policy-envelope.v1",
            payloadBase64 = Convert.ToBase64String(payload),
            signatureBase64 = Convert.ToBase64String(signature),
            deviceTokenExposed = false,
            signingKeyExposed = false
        });

        try
        {
            // Checks the signature and the workstation binding, and yields the request that is
            // then applied exactly like a direct trusted call.
            var verified = SignedWorkstationPolicyContract.ParseAndVerify(
                envelope,
                key,
                "paired-self-test",
                now);
            state.ApplyTrustedPolicy(verified, "paired-self-test");
            state.SelectTenant(new SelectTenantRequest(
                "velrinix.workstation-agent.tenant.select.v1",
                tenantId,
                secondLegalEntityId));

            // A later tenant-only policy update must preserve the selected legal entity.
            state.ApplyTrustedPolicy(request with { PolicyEpoch = 2L }, "paired-self-test");
            // The request passes no ids, so it reports whatever selection survived the epoch-2
            // policy.
            var selected = state.GetBrowserAuthenticationContext(new BrowserAuthenticationContextRequest(
                "velrinix.workstation-agent.chz.browser-auth.context-request.v1",
                null,
                null));
            if (selected.LegalEntityId != secondLegalEntityId || selected.TenantId != tenantId)
            {
                return false;
            }

            // A legal entity outside the policy must fail with TENANT_NOT_ALLOWED. Reaching the
            // return means it was accepted, and the test fails. Any other code propagates out of
            // the test.
            try
            {
                state.SelectTenant(new SelectTenantRequest(
                    "velrinix.workstation-agent.tenant.select.v1",
                    tenantId,
                    Guid.NewGuid()));
                return false;
            }
            catch (AgentStateException rejected) when (rejected.Code == "TENANT_NOT_ALLOWED")
            {
            }

            // The same (tenant, legal entity) pair listed twice must be rejected as
            // ALLOWED_TENANT_INVALID. Only that outcome makes the test pass.
            try
            {
                state.ApplyTrustedPolicy(request with
                {
                    PolicyEpoch = 3L,
                    AllowedTenants = [request.AllowedTenants[0], request.AllowedTenants[0]]
                }, "paired-self-test");
                return false;
            }
            catch (AgentStateException duplicate) when (duplicate.Code == "ALLOWED_TENANT_INVALID")
            {
                return true;
            }
        }
        finally
        {
            // Wipes the random signing key whether the test passed, failed or threw.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Returns the current state after sweeping expirations, so a session or policy that lapsed
    /// since the last call shows as expired or rejected.
    /// </summary>
    internal AgentStateResponse GetSnapshot()
    {
        lock (sync)
        {
            EnforceExpirationsUnsafe();
            return CreateSnapshotUnsafe();
        }
    }

    /// <summary>
    /// Gives the tenant, legal entity and certificate that browser authentication must prove. It is
    /// only allowed once a certificate is selected or a session is active.
    /// </summary>
    internal AgentAuthenticationBinding GetBrowserAuthenticationBinding()
    {
        lock (sync)
        {
            RequireOperationalPolicyUnsafe();
            if (phase is not (AgentPhase.CertificateSelected or AgentPhase.SessionActive)
                || policy is null
                || selectedTenant is null
                || selectedCertificate is null)
            {
                throw new AgentStateException(
                    "BROWSER_AUTHENTICATION_NOT_ALLOWED",
                    StatusCodes.Status409Conflict);
            }

            return GetBrowserAuthenticationBindingUnsafe();
        }
    }

    /// <summary>
    /// Points the state machine at a scheduled window and returns the binding to authenticate with.
    /// The window's legal entity must appear in a production policy, and its fingerprint must be
    /// allowed for that entity. Otherwise the call is denied with 403.
    /// </summary>
    internal AgentAuthenticationBinding PrepareScheduledAuthentication(
        ScheduledChzWindow window,
        DateTimeOffset validFrom,
        DateTimeOffset validTo)
    {
        lock (sync)
        {
            RequireOperationalPolicyUnsafe();
            // SingleOrDefault is safe here because ValidateAllowedTenants rejects duplicate
            // (tenant, legal entity) pairs, and a legal entity id appears under one tenant in
            // practice. If two tenants shared a legal entity id, SingleOrDefault would throw.
            AllowedTenantState? tenant = policy!.Tenants.SingleOrDefault(
                item => item.LegalEntityId == window.LegalEntityId);
            if (!policy.ProductionEnabled
                || tenant is null
                || !tenant.AllowedCertificateSha256.Contains(
                    window.CertificateSha256,
                    StringComparer.Ordinal))
            {
                throw new AgentStateException(
                    "CHZ_SCHEDULE_ACCESS_DENIED",
                    StatusCodes.Status403Forbidden);
            }

            // Switches tenant only when the legal entity differs. SelectTenant refuses while a
            // session is active, so a window for another entity fails during an active session.
            if (selectedTenant?.LegalEntityId != tenant.LegalEntityId)
            {
                SelectTenant(new SelectTenantRequest(
                    "velrinix.workstation-agent.tenant.select.v1",
                    tenant.TenantId,
                    tenant.LegalEntityId));
            }

            // Uses the window's validity bounds and asserts a private key, signature use and the
            // required carrier type, so the descriptor checks in SelectCertificate pass as long as
            // the window is current. During an active session this only sets the pending
            // certificate.
            SelectCertificate(new SelectCertificateRequest(
                "velrinix.workstation-agent.certificate.select.v1",
                tenant.TenantId,
                window.CertificateSha256,
                "rutoken",
                validFrom,
                validTo,
                true,
                true));
            return GetBrowserAuthenticationBinding();
        }
    }

    /// <summary>
    /// Reports the tenant, allowed fingerprints and any selected certificate for the browser flow.
    /// If both ids are supplied and differ from the current selection, it switches tenant first.
    /// </summary>
    internal BrowserAuthenticationContextResponse GetBrowserAuthenticationContext(
        BrowserAuthenticationContextRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        lock (sync)
        {
            ValidateSchema(request.Schema, "velrinix.workstation-agent.chz.browser-auth.context-request.v1");
            RequireOperationalPolicyUnsafe();
            // Switches only when both ids are present. A request with just one of them leaves the
            // selection as it is.
            if (request.TenantId is { } tenantId
                && request.LegalEntityId is { } legalEntityId
                && (selectedTenant?.TenantId != tenantId
                    || selectedTenant.LegalEntityId != legalEntityId))
            {
                SelectTenant(new SelectTenantRequest(
                    "velrinix.workstation-agent.tenant.select.v1",
                    tenantId,
                    legalEntityId));
            }

            // Any phase with a tenant chosen qualifies, including after a session expired or
            // ended. Ready without a selection does not.
            if (phase is not (AgentPhase.TenantSelected
                    or AgentPhase.CertificateSelected
                    or AgentPhase.SessionActive
                    or AgentPhase.SessionExpired
                    or AgentPhase.SessionEnded)
                || selectedTenant is null)
            {
                throw new AgentStateException(
                    "BROWSER_AUTHENTICATION_CONTEXT_NOT_READY",
                    StatusCodes.Status409Conflict);
            }

            return new BrowserAuthenticationContextResponse(
                "velrinix.workstation-agent.chz.browser-auth.context.v1",
                selectedTenant!.TenantId,
                selectedTenant.LegalEntityId,
                selectedTenant.AllowedCertificateSha256.ToArray(),
                selectedCertificate?.FingerprintSha256,
                policy!.ProductionEnabled, 0, false);
        }
    }

    /// <summary>
    /// Applies an unsigned v1 policy, which must be mock-only and never enables production. Any
    /// field check that fails drops the current policy and selection and leaves the phase at
    /// PolicyRejected, so a bad request also revokes the good state.
    /// </summary>
    internal OperationAcceptedResponse ApplyPolicy(ApplyPolicyRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        lock (sync)
        {
            EnforceExpirationsUnsafe();

            // Checked before the schema, so an active session blocks even a malformed request
            // without dropping the policy.
            if (phase == AgentPhase.SessionActive)
            {
                throw new AgentStateException("ACTIVE_SESSION_MUST_END_FIRST", StatusCodes.Status409Conflict);
            }

            ValidateSchema(request.Schema, "velrinix.workstation-agent.policy.apply.v1");

            if (!string.Equals(request.Mode, "mock-only", StringComparison.Ordinal))
            {
                RejectPolicyUnsafe(AgentPhase.PolicyRejected);
                throw new AgentStateException("MOCK_POLICY_MODE_REQUIRED", StatusCodes.Status400BadRequest);
            }

            if (!TryParseVersion(request.MinimumAgentVersion, out var minimumVersion))
            {
                RejectPolicyUnsafe(AgentPhase.PolicyRejected);
                throw new AgentStateException("MINIMUM_VERSION_INVALID", StatusCodes.Status400BadRequest);
            }

            // Example: with minimum 1 and the last accepted epoch 4, epochs 1 through 4 are
            // refused and 5 is accepted.
            if (request.PolicyEpoch < minimumPolicyEpoch
                || request.PolicyEpoch <= highestAcceptedPolicyEpoch)
            {
                RejectPolicyUnsafe(AgentPhase.PolicyRejected);
                throw new AgentStateException("POLICY_EPOCH_REJECTED", StatusCodes.Status400BadRequest);
            }

            var now = timeProvider.GetUtcNow();
            // Allows up to five minutes of clock skew on issuance. At 12:00, IssuedAt 12:04 passes
            // and 12:06 fails. The expiry must still be in the future and after issuance.
            if (request.IssuedAtUtc > now.AddMinutes(5)
                || request.ExpiresAtUtc <= now
                || request.ExpiresAtUtc <= request.IssuedAtUtc)
            {
                RejectPolicyUnsafe(AgentPhase.PolicyRejected);
                throw new AgentStateException("POLICY_TIME_WINDOW_REJECTED", StatusCodes.Status400BadRequest);
            }

            // The shift limit must lie within 1 to 540 and also within this instance's configured
            // limit. For example, with a configured limit of 480, a request for 500 is refused.
            if (request.MaximumShiftMinutes is < 1 or > AbsoluteMaximumShiftMinutes
                || request.MaximumShiftMinutes > configuredMaximumShiftMinutes)
            {
                RejectPolicyUnsafe(AgentPhase.PolicyRejected);
                throw new AgentStateException("POLICY_SHIFT_LIMIT_REJECTED", StatusCodes.Status400BadRequest);
            }

            // A tenant-list failure throws from here before any state changes, so the prior policy
            // and selection stay as they were.
            var normalizedTenants = ValidateAllowedTenants(request.AllowedTenants);
            // Any earlier selection and session are discarded. A mock policy always leaves the
            // agent at Ready with nothing selected.
            ClearSelectionUnsafe();
            policy = new PolicyState(
                request.PolicyEpoch,
                request.MaximumShiftMinutes,
                request.ExpiresAtUtc,
                normalizedTenants,
                false,
                null);
            // The epoch is recorded even when an update is required, so the same policy cannot be
            // replayed after upgrading.
            highestAcceptedPolicyEpoch = request.PolicyEpoch;

            // The policy is stored, but UpdateRequired makes RequireOperationalPolicyUnsafe refuse
            // every operational call until a newer agent build runs.
            if (AgentBuildInfo.Version < minimumVersion)
            {
                phase = AgentPhase.UpdateRequired;
                return AcceptedUnsafe("UPDATE_REQUIRED");
            }

            phase = AgentPhase.Ready;
            return AcceptedUnsafe("POLICY_ACCEPTED");
        }
    }

    /// <summary>
    /// Applies a verified production policy bound to this workstation. With preserveActiveSession,
    /// a running session survives if its tenant triple and certificate are still allowed. Its
    /// expiry is then shortened to fit the new policy.
    /// </summary>
    internal OperationAcceptedResponse ApplyTrustedPolicy(
        TrustedApplyPolicyRequest request,
        string expectedWorkstationId,
        bool preserveActiveSession = false)
    {
        ArgumentNullException.ThrowIfNull(request);

        lock (sync)
        {
            EnforceExpirationsUnsafe();
            // Session, tenant and certificate are captured before ClearSelectionUnsafe wipes them
            // further down. The restore paths below depend on these copies.
            var preservedSession = phase == AgentPhase.SessionActive ? session : null;
            var priorTenant = selectedTenant;
            var priorCertificate = selectedCertificate;
            if (preservedSession is not null && !preserveActiveSession)
            {
                throw new AgentStateException(
                    "ACTIVE_SESSION_MUST_END_FIRST",
                    StatusCodes.Status409Conflict);
            }

            ValidateSchema(request.Schema, "velrinix.workstation-agent.policy.apply.v2");
            // The mode must be production. The expected id must be 3 to 128 characters of
            // lowercase letters, digits, hyphen or underscore, and the request's WorkstationId
            // must equal it exactly.
            if (!string.Equals(
                    request.Mode,
                    "production",
                    StringComparison.Ordinal)
                || !IsSafeWorkstationId(expectedWorkstationId)
                || !string.Equals(
                    request.WorkstationId,
                    expectedWorkstationId,
                    StringComparison.Ordinal))
            {
                RejectPolicyUnsafe(AgentPhase.PolicyRejected);
                throw new AgentStateException(
                    "TRUSTED_POLICY_BINDING_REJECTED",
                    StatusCodes.Status403Forbidden);
            }
            if (!TryParseVersion(request.MinimumAgentVersion, out var minimumVersion))
            {
                RejectPolicyUnsafe(AgentPhase.PolicyRejected);
                throw new AgentStateException("MINIMUM_VERSION_INVALID", StatusCodes.Status400BadRequest);
            }

            if (request.PolicyEpoch < minimumPolicyEpoch
                || request.PolicyEpoch <= highestAcceptedPolicyEpoch)
            {
                RejectPolicyUnsafe(AgentPhase.PolicyRejected);
                throw new AgentStateException("POLICY_EPOCH_REJECTED", StatusCodes.Status400BadRequest);
            }

            var now = timeProvider.GetUtcNow();
            // Same skew and ordering rules as ApplyPolicy, plus a cap on the span. Issued 08:00
            // and expiring 18:30 is 10.5 hours and is refused.
            if (request.IssuedAtUtc > now.AddMinutes(5)
                || request.ExpiresAtUtc <= now
                || request.ExpiresAtUtc <= request.IssuedAtUtc
                || request.ExpiresAtUtc - request.IssuedAtUtc
                    > TimeSpan.FromHours(10))
            {
                RejectPolicyUnsafe(AgentPhase.PolicyRejected);
                throw new AgentStateException("POLICY_TIME_WINDOW_REJECTED", StatusCodes.Status400BadRequest);
            }
            if (request.MaximumShiftMinutes is < 1 or > AbsoluteMaximumShiftMinutes
                || request.MaximumShiftMinutes > configuredMaximumShiftMinutes)
            {
                RejectPolicyUnsafe(AgentPhase.PolicyRejected);
                throw new AgentStateException("POLICY_SHIFT_LIMIT_REJECTED", StatusCodes.Status400BadRequest);
            }

            var normalizedTenants = ValidateAllowedTenants(request.AllowedTenants);
            ClearSelectionUnsafe();
            policy = new PolicyState(
                request.PolicyEpoch,
                request.MaximumShiftMinutes,
                request.ExpiresAtUtc,
                normalizedTenants,
                true,
                request.WorkstationId);
            // Recorded before the session-retention check. A policy refused below for removing the
            // active signer has still consumed its epoch.
            highestAcceptedPolicyEpoch = request.PolicyEpoch;

            if (AgentBuildInfo.Version < minimumVersion)
            {
                phase = AgentPhase.UpdateRequired;
                return AcceptedUnsafe("UPDATE_REQUIRED");
            }

            // Restores the preserved session only when the same tenant id, legal entity and INN
            // are still listed and still allow the session's certificate. Otherwise everything is
            // cleared and the call fails with 403.
            if (preservedSession is not null)
            {
                var retainedTenant = normalizedTenants.SingleOrDefault(tenant =>
                    tenant.TenantId == priorTenant?.TenantId
                    && tenant.LegalEntityId == priorTenant.LegalEntityId
                    && tenant.OrganisationInn == priorTenant.OrganisationInn);
                if (retainedTenant is null
                    || priorCertificate is null
                    || !retainedTenant.AllowedCertificateSha256.Contains(
                        priorCertificate.FingerprintSha256,
                        StringComparer.Ordinal))
                {
                    RejectPolicyUnsafe(AgentPhase.PolicyRejected);
                    throw new AgentStateException(
                        "ACTIVE_SIGNER_REMOVED_FROM_POLICY",
                        StatusCodes.Status403Forbidden);
                }

                selectedTenant = retainedTenant;
                selectedCertificate = priorCertificate;
                // Takes the earliest of three limits. For example, a session started 08:00 and
                // expiring 16:00, under a new policy expiring 14:00 with a 300-minute limit, gives
                // 08:00 + 300 = 13:00 as the new expiry.
                var retainedExpiry = new[]
                {
                    preservedSession.ExpiresAtUtc,
                    request.ExpiresAtUtc,
                    preservedSession.StartedAtUtc.AddMinutes(request.MaximumShiftMinutes)
                }.Min();
                session = preservedSession with { ExpiresAtUtc = retainedExpiry };
                phase = AgentPhase.SessionActive;
                // If the shortened expiry has already passed, this sweep ends the session
                // immediately and leaves the phase at SessionExpired.
                EnforceExpirationsUnsafe();
                return AcceptedUnsafe("TRUSTED_POLICY_ACCEPTED");
            }

            // Without a session to keep, the previous tenant is reselected when its full triple is
            // still listed. Otherwise a policy with exactly one tenant auto-selects it, and
            // several tenants leave the agent at Ready. Any previous certificate is not restored.
            var tenant = normalizedTenants.SingleOrDefault(tenant =>
                tenant.TenantId == priorTenant?.TenantId
                && tenant.LegalEntityId == priorTenant.LegalEntityId
                && tenant.OrganisationInn == priorTenant.OrganisationInn);
            if (tenant is not null || normalizedTenants.Count == 1)
            {
                selectedTenant = tenant ?? normalizedTenants[0];
                phase = AgentPhase.TenantSelected;
            }
            else
            {
                phase = AgentPhase.Ready;
            }
            return AcceptedUnsafe("TRUSTED_POLICY_ACCEPTED");
        }
    }

    /// <summary>
    /// Selects a tenant and legal entity pair from the policy. This discards any certificate,
    /// pending certificate, session and probe progress. It is refused while a session is active.
    /// </summary>
    internal OperationAcceptedResponse SelectTenant(SelectTenantRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        lock (sync)
        {
            RequireOperationalPolicyUnsafe();
            ValidateSchema(request.Schema, "velrinix.workstation-agent.tenant.select.v1");

            if (phase is not (AgentPhase.Ready or AgentPhase.TenantSelected or AgentPhase.CertificateSelected
                or AgentPhase.SessionExpired or AgentPhase.SessionEnded))
            {
                throw new AgentStateException("TENANT_SELECTION_NOT_ALLOWED", StatusCodes.Status409Conflict);
            }

            // Both ids must match one entry. The self-test relies on this, with one tenant id
            // carrying two legal entities.
            var tenant = policy!.Tenants.SingleOrDefault(candidate =>
                candidate.TenantId == request.TenantId
                && candidate.LegalEntityId == request.LegalEntityId);
            if (tenant is null)
            {
                throw new AgentStateException("TENANT_NOT_ALLOWED", StatusCodes.Status403Forbidden);
            }

            ClearSessionUnsafe();
            selectedTenant = tenant;
            selectedCertificate = null;
            pendingAuthenticationCertificate = null;
            probeStage = ChzProbeStage.None;
            phase = AgentPhase.TenantSelected;
            return AcceptedUnsafe("TENANT_SELECTED");
        }
    }

    /// <summary>
    /// Records a certificate descriptor after checking its fingerprint against the selected
    /// tenant's list and its validity against the clock. While a session is active it only sets the
    /// pending certificate, so the running session keeps its signer until ActivateProductionSession
    /// promotes the new one.
    /// </summary>
    internal OperationAcceptedResponse SelectCertificate(SelectCertificateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        lock (sync)
        {
            RequireOperationalPolicyUnsafe();
            ValidateSchema(request.Schema, "velrinix.workstation-agent.certificate.select.v1");

            if (phase is not (AgentPhase.TenantSelected or AgentPhase.CertificateSelected
                or AgentPhase.SessionExpired or AgentPhase.SessionEnded or AgentPhase.SessionActive))
            {
                throw new AgentStateException("CERTIFICATE_SELECTION_NOT_ALLOWED", StatusCodes.Status409Conflict);
            }

            // Only the tenant id is compared, not the legal entity, because the allowed list comes
            // from the selected entry anyway.
            if (selectedTenant is null || selectedTenant.TenantId != request.TenantId)
            {
                throw new AgentStateException("CERTIFICATE_TENANT_MISMATCH", StatusCodes.Status403Forbidden);
            }

            // Normalizing before the lookup lets upper-case hex match the lower-case stored
            // fingerprints.
            var normalizedFingerprint = NormalizeFingerprint(request.CertificateSha256);
            if (!selectedTenant.AllowedCertificateSha256.Contains(normalizedFingerprint, StringComparer.Ordinal))
            {
                throw new AgentStateException("CERTIFICATE_NOT_ALLOWED", StatusCodes.Status403Forbidden);
            }

            var now = timeProvider.GetUtcNow();
            // The certificate must have a private key, allow digital signatures, carry exactly the
            // required carrier type, and be valid now. ValidFrom in the future or ValidTo at or
            // before now both fail.
            if (!request.HasPrivateKey
                || !request.DigitalSignatureEnabled
                || !string.Equals(request.CarrierType, "rutoken", StringComparison.Ordinal)
                || request.ValidFromUtc > now
                || request.ValidToUtc <= now)
            {
                throw new AgentStateException("CERTIFICATE_DESCRIPTOR_REJECTED", StatusCodes.Status400BadRequest);
            }

            var certificate = new CertificateState(
                normalizedFingerprint,
                request.CarrierType,
                request.ValidFromUtc,
                request.ValidToUtc);
            pendingAuthenticationCertificate = certificate;
            if (phase != AgentPhase.SessionActive)
            {
                selectedCertificate = certificate;
                phase = AgentPhase.CertificateSelected;
            }
            return AcceptedUnsafe("CERTIFICATE_SELECTED");
        }
    }

    /// <summary>
    /// Starts a mock session for the selected tenant and certificate after operator confirmation.
    /// It only runs from CertificateSelected, so a second start while active is refused.
    /// </summary>
    internal OperationAcceptedResponse StartSession(StartSessionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        lock (sync)
        {
            RequireOperationalPolicyUnsafe();
            ValidateSchema(request.Schema, "velrinix.workstation-agent.session.start.v1");

            if (phase != AgentPhase.CertificateSelected || selectedTenant is null || selectedCertificate is null)
            {
                throw new AgentStateException("SESSION_START_NOT_ALLOWED", StatusCodes.Status409Conflict);
            }

            if (!request.OperatorConfirmedMockSession)
            {
                throw new AgentStateException("OPERATOR_CONFIRMATION_REQUIRED", StatusCodes.Status400BadRequest);
            }

            // The request must restate the tenant and certificate it believes are selected. The
            // fingerprint is normalized so case differences don't cause a mismatch.
            if (request.TenantId != selectedTenant.TenantId
                || !string.Equals(
                    NormalizeFingerprint(request.CertificateSha256),
                    selectedCertificate.FingerprintSha256,
                    StringComparison.Ordinal))
            {
                throw new AgentStateException("SESSION_BINDING_MISMATCH", StatusCodes.Status403Forbidden);
            }

            // The requested shift must fit the absolute limit, the policy limit and the configured
            // limit all at once.
            if (request.RequestedShiftMinutes is < 1 or > AbsoluteMaximumShiftMinutes
                || request.RequestedShiftMinutes > policy!.MaximumShiftMinutes
                || request.RequestedShiftMinutes > configuredMaximumShiftMinutes)
            {
                throw new AgentStateException("SHIFT_DURATION_REJECTED", StatusCodes.Status400BadRequest);
            }

            var startedAt = timeProvider.GetUtcNow();
            // Unlike the production path, the session is refused rather than shortened. At 10:00 a
            // 480-minute shift ends 18:00, so a certificate valid only to 17:00 fails here.
            var expiresAt = startedAt.AddMinutes(request.RequestedShiftMinutes);
            if (expiresAt > selectedCertificate.ValidToUtc || expiresAt > policy.ExpiresAtUtc)
            {
                throw new AgentStateException("SESSION_EXCEEDS_TRUST_WINDOW", StatusCodes.Status400BadRequest);
            }

            ClearSessionUnsafe();
            opaqueToken = OpaqueInMemoryToken.CreateMock();
            session = new SessionState(Guid.NewGuid(), startedAt, expiresAt);
            probeStage = ChzProbeStage.None;
            phase = AgentPhase.SessionActive;
            return AcceptedUnsafe("MOCK_SESSION_STARTED");
        }
    }

    /// <summary>
    /// Ends the active session when the caller names it by id and gives a reason of 1 to 64
    /// non-blank characters. The tenant and certificate stay selected.
    /// </summary>
    internal OperationAcceptedResponse EndSession(EndSessionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        lock (sync)
        {
            ValidateSchema(request.Schema, "velrinix.workstation-agent.session.end.v1");

            if (session is null || phase != AgentPhase.SessionActive || session.SessionId != request.SessionId)
            {
                throw new AgentStateException("ACTIVE_SESSION_NOT_FOUND", StatusCodes.Status409Conflict);
            }

            if (string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Length > 64)
            {
                throw new AgentStateException("SESSION_END_REASON_INVALID", StatusCodes.Status400BadRequest);
            }

            ClearSessionUnsafe();
            phase = AgentPhase.SessionEnded;
            return AcceptedUnsafe("SESSION_ENDED");
        }
    }

    /// <summary>
    /// Turns a session stored in the vault into the active production session. The binding must
    /// match the current state exactly, and the snapshot must carry an id and an expiry. A new
    /// certificate selected mid-session is promoted here.
    /// </summary>
    internal OperationAcceptedResponse ActivateProductionSession(
        AgentAuthenticationBinding binding,
        TrueApiSessionSnapshot vaultSession)
    {
        lock (sync)
        {
            RequireOperationalPolicyUnsafe();
            if (policy?.ProductionEnabled != true
                || phase is not (AgentPhase.CertificateSelected or AgentPhase.SessionActive)
                || selectedTenant is null
                || selectedCertificate is null
                || binding != GetBrowserAuthenticationBindingUnsafe()
                || !vaultSession.Present
                || vaultSession.SessionId is null
                || vaultSession.ExpiresAtUtc is null)
            {
                throw new AgentStateException(
                    "PRODUCTION_SESSION_BINDING_REJECTED",
                    StatusCodes.Status403Forbidden);
            }

            var now = timeProvider.GetUtcNow();
            // Takes the earliest of the vault expiry, policy expiry, certificate validity and the
            // shift limit. At 09:00, with the vault at 10:00, the policy at 18:00 and a 480-minute
            // limit ending 17:00, the session ends at 10:00.
            var expiresAt = new[]
            {
                vaultSession.ExpiresAtUtc.Value,
                policy.ExpiresAtUtc,
                (pendingAuthenticationCertificate ?? selectedCertificate).ValidToUtc,
                now.AddMinutes(policy.MaximumShiftMinutes)
            }.Min();
            if (expiresAt <= now)
            {
                throw new AgentStateException(
                    "PRODUCTION_SESSION_EXPIRY_REJECTED",
                    StatusCodes.Status400BadRequest);
            }

            // The old session is cleared before the new one is installed, which also resets the
            // probe stage.
            ClearSessionUnsafe();
            selectedCertificate = pendingAuthenticationCertificate ?? selectedCertificate;
            pendingAuthenticationCertificate = null;
            session = new SessionState(vaultSession.SessionId.Value, now, expiresAt);
            phase = AgentPhase.SessionActive;
            return AcceptedUnsafe("PRODUCTION_SESSION_STARTED");
        }
    }

    /// <summary>
    /// Stores a new token in the vault and activates it as the production session. It does both
    /// under one lock so the binding cannot change in between. On any failure the vault entry just
    /// created is cleared, the token is disposed here, and the exception is rethrown.
    /// </summary>
    internal TrueApiSessionSnapshot ReplaceProductionSession(
        AgentAuthenticationBinding binding,
        TrueApiSessionVault vault,
        SensitiveTrueApiToken token,
        DateTimeOffset authorizationHorizon,
        SessionAuthorityProof? proof = null,
        ScheduledChzWindow? scheduled = null)
    {
        lock (sync)
        {
            TrueApiSessionSnapshot? snapshot = null;
            try
            {
                if (GetBrowserAuthenticationBinding() != binding)
                {
                    throw new AgentStateException(
                        "PRODUCTION_SESSION_BINDING_REJECTED",
                        StatusCodes.Status409Conflict);
                }
                if (scheduled is not null)
                {
                    // A scheduled window must be current for this legal entity and use the same
                    // certificate as the binding.
                    if (!scheduled.IsCurrent(timeProvider.GetUtcNow(), binding.LegalEntityId)
                        || scheduled.CertificateSha256 != binding.CertificateSha256)
                    {
                        throw new AgentStateException(
                            "PRODUCTION_SESSION_BINDING_REJECTED",
                            StatusCodes.Status409Conflict);
                    }
                    // The vault authorization never outlasts the window. A horizon of 18:00 with a
                    // window ending 17:00 becomes 17:00.
                    if (scheduled.EndUtc < authorizationHorizon)
                    {
                        authorizationHorizon = scheduled.EndUtc;
                    }
                }
                snapshot = vault.Replace(
                    binding.TenantId,
                    binding.LegalEntityId,
                    binding.CertificateSha256,
                    token,
                    authorizationHorizon,
                    proof,
                    scheduled?.ValidUntilUtc);
                ActivateProductionSession(binding, snapshot);
                return snapshot;
            }
            catch
            {
                // The snapshot is non-null only if vault.Replace returned, so this clears the
                // vault only when the later activation failed.
                if (snapshot?.SessionId is Guid staleSessionId)
                {
                    vault.ClearIfMatches(staleSessionId);
                }
                token.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Tells the vault holder whether its session id is still the active production session.
    /// Expirations are swept first, so a lapsed session reports false.
    /// </summary>
    internal bool ShouldRetainTrueApiSession(Guid? vaultSessionId)
    {
        lock (sync)
        {
            EnforceExpirationsUnsafe();
            return policy?.ProductionEnabled == true
                   && phase == AgentPhase.SessionActive
                   && session is not null
                   && session.SessionId == vaultSessionId;
        }
    }

    /// <summary>
    /// Returns the ids, fingerprint and expiry of the active production session, or throws 409 with
    /// the production flag attached.
    /// </summary>
    internal ProductionSessionBinding GetProductionSessionBinding()
    {
        lock (sync)
        {
            RequireOperationalPolicyUnsafe();
            if (policy?.ProductionEnabled != true
                || phase != AgentPhase.SessionActive
                || session is null
                || selectedTenant is null
                || selectedCertificate is null)
            {
                throw new AgentStateException(
                    "PRODUCTION_SESSION_NOT_AVAILABLE",
                    StatusCodes.Status409Conflict,
                    productionEnabled: policy?.ProductionEnabled ?? false);
            }

            return new ProductionSessionBinding(
                session.SessionId,
                selectedTenant.TenantId,
                selectedTenant.LegalEntityId,
                selectedCertificate.FingerprintSha256,
                session.ExpiresAtUtc);
        }
    }

    /// <summary>
    /// First probe step. The session and tenant ids must name the active session, and only page 0
    /// with limit 1 is accepted.
    /// </summary>
    internal ChzProbeResponse ValidateModsListProbe(ChzModsListProbeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        lock (sync)
        {
            ValidateSchema(request.Schema, "velrinix.workstation-agent.chz.probe.mods-list.v1");
            RequireBoundSessionUnsafe(request.SessionId, request.TenantId);
            if (request.Limit != 1 || request.Page != 0)
            {
                throw new AgentStateException("MODS_LIST_BOUNDS_REJECTED", StatusCodes.Status400BadRequest);
            }
            // Never moves the stage backwards. Repeating this probe after the participants probe
            // keeps ParticipantsContractValidated.
            if (probeStage == ChzProbeStage.None)
            {
                probeStage = ChzProbeStage.ModsListContractValidated;
            }
            return ProbeAcceptedUnsafe("mods-list", "MODS_LIST_CONTRACT_VALIDATED", []);
        }
    }

    /// <summary>
    /// Second probe step. It requires the mods-list probe first, and every listed INN must be well
    /// formed and equal the selected tenant's INN.
    /// </summary>
    internal ChzProbeResponse ValidateParticipantsProbe(ChzParticipantsProbeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        lock (sync)
        {
            ValidateSchema(request.Schema, "velrinix.workstation-agent.chz.probe.participants.v1");
            RequireBoundSessionUnsafe(request.SessionId, request.TenantId);
            if (probeStage is not (ChzProbeStage.ModsListContractValidated or ChzProbeStage.ParticipantsContractValidated))
            {
                throw new AgentStateException("MODS_LIST_PROBE_REQUIRED_FIRST", StatusCodes.Status409Conflict);
            }

            // 1 to 100 entries, each 10 or 12 digits. Repeats of the tenant's own INN pass, but
            // any other INN fails the whole request.
            if (request.Inns is null
                || request.Inns.Count is < 1 or > MaximumParticipantCount
                || request.Inns.Any(inn => string.IsNullOrEmpty(inn) || !InnRegex().IsMatch(inn))
                || selectedTenant is null
                || request.Inns.Any(inn => !string.Equals(inn, selectedTenant.OrganisationInn, StringComparison.Ordinal)))
            {
                throw new AgentStateException("PARTICIPANT_SCOPE_REJECTED", StatusCodes.Status403Forbidden);
            }

            probeStage = ChzProbeStage.ParticipantsContractValidated;
            return ProbeAcceptedUnsafe("participants", "PARTICIPANTS_CONTRACT_VALIDATED", []);
        }
    }

    /// <summary>
    /// Public entry for the expiry sweep, so a caller can apply expirations without performing any
    /// other operation.
    /// </summary>
    internal void EnforceExpirations()
    {
        lock (sync)
        {
            EnforceExpirationsUnsafe();
        }
    }

    /// <summary>
    /// Clears the selection, disposes any mock token and returns to AwaitingPolicy.
    /// highestAcceptedPolicyEpoch is kept, so older epochs stay refused.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            ClearSelectionUnsafe();
            policy = null;
            phase = AgentPhase.AwaitingPolicy;
        }
    }

    /// <summary>
    /// Checks and normalizes a policy's tenant list. Every entry needs non-empty ids, a unique
    /// (tenant, legal entity) pair, a 10- or 12-digit INN, and 1 to 16 fingerprints. The
    /// fingerprints are lower-cased in their given order.
    /// </summary>
    private static List<AllowedTenantState> ValidateAllowedTenants(IReadOnlyList<AllowedTenantDto> tenants)
    {
        if (tenants is null || tenants.Count is < 1 or > MaximumTenantCount)
        {
            throw new AgentStateException("ALLOWED_TENANTS_INVALID", StatusCodes.Status400BadRequest);
        }

        var normalized = new List<AllowedTenantState>(tenants.Count);
        var tenantIds = new HashSet<(Guid TenantId, Guid LegalEntityId)>();
        foreach (var tenant in tenants)
        {
            if (tenant is null
                || tenant.TenantId == Guid.Empty
                || tenant.LegalEntityId == Guid.Empty
                || !tenantIds.Add((tenant.TenantId, tenant.LegalEntityId))
                || string.IsNullOrEmpty(tenant.OrganisationInn)
                || !InnRegex().IsMatch(tenant.OrganisationInn)
                || tenant.AllowedCertificateSha256 is null
                || tenant.AllowedCertificateSha256.Count is < 1 or > MaximumCertificatesPerTenant)
            {
                throw new AgentStateException("ALLOWED_TENANT_INVALID", StatusCodes.Status400BadRequest);
            }

            // Malformed fingerprints throw CERTIFICATE_FINGERPRINT_INVALID from
            // NormalizeFingerprint. The Distinct count reveals repeats, including ones that differ
            // only by case.
            var fingerprints = tenant.AllowedCertificateSha256
                .Select(NormalizeFingerprint)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (fingerprints.Length != tenant.AllowedCertificateSha256.Count)
            {
                throw new AgentStateException("DUPLICATE_CERTIFICATE_BINDING", StatusCodes.Status400BadRequest);
            }

            normalized.Add(new AllowedTenantState(
                tenant.TenantId,
                tenant.LegalEntityId,
                tenant.OrganisationInn,
                fingerprints));
        }

        return normalized;
    }

    /// <summary>
    /// Gate for every operational call. It sweeps expirations, then demands a policy and a phase
    /// other than UpdateRequired. A missing policy is checked first, so after a rejection callers
    /// get POLICY_REQUIRED.
    /// </summary>
    private void RequireOperationalPolicyUnsafe()
    {
        EnforceExpirationsUnsafe();

        if (policy is null)
        {
            throw new AgentStateException("POLICY_REQUIRED", StatusCodes.Status503ServiceUnavailable);
        }

        if (phase == AgentPhase.UpdateRequired)
        {
            throw new AgentStateException("UPDATE_REQUIRED", StatusCodes.Status426UpgradeRequired);
        }

        if (phase == AgentPhase.PolicyRejected)
        {
            throw new AgentStateException("POLICY_REJECTED", StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Requires a usable policy and an active session whose id and tenant match the request.
    /// </summary>
    private void RequireBoundSessionUnsafe(Guid sessionId, Guid tenantId)
    {
        RequireOperationalPolicyUnsafe();
        if (phase != AgentPhase.SessionActive || session is null || selectedTenant is null
            || session.SessionId != sessionId || selectedTenant.TenantId != tenantId)
        {
            throw new AgentStateException("SESSION_BINDING_REJECTED", StatusCodes.Status403Forbidden);
        }
    }

    /// <summary>
    /// Policy expiry wins and returns early: it discards everything and leaves PolicyRejected.
    /// Otherwise an expired session is cleared and the phase becomes SessionExpired, keeping the
    /// tenant and certificate so the certificate can be selected again.
    /// </summary>
    private void EnforceExpirationsUnsafe()
    {
        var now = timeProvider.GetUtcNow();

        if (policy is not null && policy.ExpiresAtUtc <= now)
        {
            ClearSelectionUnsafe();
            policy = null;
            phase = AgentPhase.PolicyRejected;
            return;
        }

        if (session is not null && session.ExpiresAtUtc <= now)
        {
            ClearSessionUnsafe();
            phase = AgentPhase.SessionExpired;
        }
    }

    /// <summary>
    /// Clears the selection and session, drops the policy, and sets the given phase.
    /// </summary>
    private void RejectPolicyUnsafe(AgentPhase rejectedPhase)
    {
        ClearSelectionUnsafe();
        policy = null;
        phase = rejectedPhase;
    }

    /// <summary>
    /// Session first, then tenant, certificate, pending certificate and probe stage. The policy
    /// itself is kept.
    /// </summary>
    private void ClearSelectionUnsafe()
    {
        ClearSessionUnsafe();
        selectedTenant = null;
        selectedCertificate = null;
        pendingAuthenticationCertificate = null;
        probeStage = ChzProbeStage.None;
    }

    private void ClearSessionUnsafe()
    {
        opaqueToken?.Dispose();
        opaqueToken = null;
        session = null;
        probeStage = ChzProbeStage.None;
    }

    /// <summary>
    /// The mode field is always the mock-only literal. Whether production is on is reported through
    /// the separate ProductionEnabled flag.
    /// </summary>
    private AgentStateResponse CreateSnapshotUnsafe()
    {
        return new AgentStateResponse(
            "velrinix.workstation-agent.state.v1",
            AgentBuildInfo.VersionText,
            "mock-only",
            phase.ToString(),
            policy?.Epoch,
            selectedTenant is not null,
            selectedCertificate is not null,
            session?.SessionId,
            session?.ExpiresAtUtc,
            probeStage.ToString(),
            policy?.ProductionEnabled ?? false, 0, false);
    }

    private OperationAcceptedResponse AcceptedUnsafe(string resultCode)
    {
        return new OperationAcceptedResponse(
            "velrinix.workstation-agent.operation.v1",
            phase.ToString(),
            resultCode,
            session?.SessionId,
            session?.ExpiresAtUtc,
            policy?.ProductionEnabled ?? false, 0, false);
    }

    private ChzProbeResponse ProbeAcceptedUnsafe(
        string probe,
        string resultCode,
        IReadOnlyList<string> mockItems)
    {
        return new ChzProbeResponse(
            "velrinix.workstation-agent.chz.probe-result.v1",
            probe,
            probeStage.ToString(),
            resultCode,
            "mock-only",
            mockItems,
            0, policy?.ProductionEnabled ?? false, false, false);
    }

    private static void ValidateSchema(string schema, string expected)
    {
        if (!string.Equals(schema, expected, StringComparison.Ordinal))
        {
            throw new AgentStateException("SCHEMA_REJECTED", StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    /// Builds the binding from the current policy epoch, tenant triple, the pending certificate if
    /// any or else the selected one, and the production flag. It throws if the policy, tenant or
    /// selected certificate is missing.
    /// </summary>
    private AgentAuthenticationBinding GetBrowserAuthenticationBindingUnsafe()
    {
        if (policy is null || selectedTenant is null || selectedCertificate is null)
        {
            throw new AgentStateException(
                "BROWSER_AUTHENTICATION_NOT_ALLOWED",
                StatusCodes.Status409Conflict);
        }

        return new AgentAuthenticationBinding(
            policy.Epoch,
            selectedTenant.TenantId,
            selectedTenant.LegalEntityId,
            selectedTenant.OrganisationInn,
            (pendingAuthenticationCertificate ?? selectedCertificate).FingerprintSha256,
            policy.ProductionEnabled);
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in any case and returns them lower-cased, so comparisons
    /// elsewhere can be ordinal.
    /// </summary>
    private static string NormalizeFingerprint(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || !FingerprintRegex().IsMatch(value))
        {
            throw new AgentStateException(
                "CERTIFICATE_FINGERPRINT_INVALID",
                StatusCodes.Status400BadRequest);
        }

        return value.ToLowerInvariant();
    }

    private static bool IsSafeWorkstationId(string value)
    {
        return value is { Length: >= 3 and <= 128 }
               && value.All(static character =>
                   character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_');
    }

    private static int CountGroupSeparators(ReadOnlySpan<byte> value)
    {
        var count = 0;
        foreach (var character in value)
        {
            if (character == 0x1D)
            {
                count++;
            }
        }
        return count;
    }

    private static bool ContainsExactlyTwoEscapedGroupSeparators(ReadOnlySpan<byte> value)
    {
        ReadOnlySpan<byte> escaped = "\\u001d"u8;
        var count = 0;
        var offset = 0;
        while (offset <= value.Length - escaped.Length)
        {
            var found = value[offset..].IndexOf(escaped);
            if (found < 0)
            {
                break;
            }
            count++;
            offset += found + escaped.Length;
        }
        return count == 2;
    }

    private static bool TryParseVersion(string value, [NotNullWhen(true)] out Version? version)
    {
        version = new Version();
        if (string.IsNullOrWhiteSpace(value) || value.Length > 32)
        {
            return false;
        }

        var parts = value.Split('.');
        if (parts.Length != 3 || parts.Any(static part => part.Length is < 1 or > 5 || !part.All(char.IsAsciiDigit)))
        {
            return false;
        }

        if (!int.TryParse(parts[0], out var major)
            || !int.TryParse(parts[1], out var minor)
            || !int.TryParse(parts[2], out var patch))
        {
            return false;
        }

        version = new Version(major, minor, patch);
        return true;
    }

    /// <summary>
    /// An INN is 10 digits, or 12 when the optional two-digit group is present. An 11-digit value
    /// fails.
    /// </summary>
    [GeneratedRegex("^[0-9]{10}([0-9]{2})?$", RegexOptions.CultureInvariant)]
    private static partial Regex InnRegex();

    [GeneratedRegex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex FingerprintRegex();

    /// <summary>
    /// Snapshot of an accepted policy. ProductionEnabled is false and WorkstationId is null for v1
    /// mock policies, and both are set from the request for trusted ones.
    /// </summary>
    private sealed record PolicyState(
        long Epoch,
        int MaximumShiftMinutes,
        DateTimeOffset ExpiresAtUtc,
        IReadOnlyList<AllowedTenantState> Tenants,
        bool ProductionEnabled,
        string? WorkstationId);

    private sealed record AllowedTenantState(
        Guid TenantId,
        Guid LegalEntityId,
        string OrganisationInn,
        IReadOnlyList<string> AllowedCertificateSha256);

    private sealed record CertificateState(
        string FingerprintSha256,
        string CarrierType,
        DateTimeOffset ValidFromUtc,
        DateTimeOffset ValidToUtc);

    /// <summary>
    /// StartedAtUtc lets a later trusted policy recompute the shift limit from the original start
    /// time.
    /// </summary>
    private sealed record SessionState(
        Guid SessionId,
        DateTimeOffset StartedAtUtc,
        DateTimeOffset ExpiresAtUtc);
}
