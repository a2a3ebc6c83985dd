/*
 * Holds at most one True API session, and its token, in process memory behind a single lock.
 * Replace validates the binding and the expiry, then installs the session, disposing any earlier
 * token. Each read first calls EnforceExpirationUnsafe, so an expired or out-of-schedule session
 * is removed lazily instead of by a timer. Token bytes leave only as fresh copies, and only when
 * the session, tenant and legal entity ids all match. Document and verification paths also need a
 * fresh authority proof, valid at most five minutes after its check and kept current through
 * UpdateAuthority or revoked through SuspendAuthority.
 */
using System.Security.Cryptography;
using JalvaRa.Shared.Devices;

namespace JalvaRa.Workstation.Agent.Services;

/// <summary>
/// Stores at most one True API session in managed process memory only. It has
/// no persistence, configuration, backup or diagnostic export path.
/// </summary>
internal sealed class TrueApiSessionVault : IDisposable
{
    /// <summary>
    /// Every expiry and freshness comparison reads this clock, so a substituted TimeProvider
    /// controls all timing decisions.
    /// </summary>
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Guards every mutable field below. Monitor locks are reentrant, so locked methods can call
    /// other locked methods on the same thread.
    /// </summary>
    private readonly object sync = new();

    private SessionEntry? session;
    private SessionAuthorityProof? authorityProof;
    /// <summary>
    /// DateTimeOffset.MinValue means no fresh authority. Otherwise it is capped by the session
    /// expiry and by the proof check time plus five minutes.
    /// </summary>
    private DateTimeOffset authorityFreshUntil;
    /// <summary>
    /// A non-null value marks a session installed as scheduled. Once this time passes, the session
    /// is cleared just as at expiry.
    /// </summary>
    private DateTimeOffset? scheduledAuthorityUntil;

    public TrueApiSessionVault(TimeProvider timeProvider)
    {
        this.timeProvider = timeProvider;
    }

    internal TrueApiSessionSnapshot GetSnapshot()
    {
        lock (sync)
        {
            // Expired sessions are removed before building the snapshot, so a session past its
            // expiry is never reported as present.
            EnforceExpirationUnsafe();
            return session is null
                ? new TrueApiSessionSnapshot(false, null, null, false)
                : new TrueApiSessionSnapshot(
                    true,
                    session.SessionId,
                    session.ExpiresAtUtc,
                    session.Token.IsWindowsMemoryProtected);
        }
    }

    internal (Guid? LegalEntityId, DateTimeOffset? AuthorizationValidUntilUtc) GetStatusBinding()
    {
        lock (sync)
        {
            EnforceExpirationUnsafe();
            return session is null
                ? (null, null)
                : (session.LegalEntityId, session.ExpiresAtUtc);
        }
    }

    /// <summary>
    /// The token is owned by the vault once this method is entered, including
    /// when validation fails. The caller must not dispose or retain
    /// it after replacing, clearing or expiring the vault.
    /// </summary>
    internal TrueApiSessionSnapshot Replace(
        Guid tenantId,
        Guid legalEntityId,
        string certificateSha256,
        SensitiveTrueApiToken token,
        DateTimeOffset? authorizationValidUntilUtc = null,
        SessionAuthorityProof? proof = null,
        DateTimeOffset? scheduledUntilUtc = null)
    {
        ArgumentNullException.ThrowIfNull(token);
        // Validation runs before taking the lock. A proof must match tenant, legal entity and
        // certificate hash (ignoring case) and be production-enabled. Its check time must fall in
        // (now minus 5 minutes, now], so a proof checked 4:59 ago passes and one checked exactly
        // 5:00 ago fails.
        if (tenantId == Guid.Empty
            || legalEntityId == Guid.Empty
            || certificateSha256.Length != 64
            || !certificateSha256.All(char.IsAsciiHexDigit)
            || (proof is not null
                && (proof.Binding.TenantId != tenantId
                    || proof.Binding.LegalEntityId != legalEntityId
                    || !string.Equals(
                        proof.Binding.CertificateSha256,
                        certificateSha256,
                        StringComparison.OrdinalIgnoreCase)
                    || !proof.Binding.ProductionEnabled
                    || proof.CheckedAtUtc > timeProvider.GetUtcNow()
                    || proof.CheckedAtUtc.AddMinutes(5)
                        <= timeProvider.GetUtcNow())))
        {
            // Ownership passed to the vault on entry, so the token is disposed on every rejection
            // before throwing.
            token.Dispose();
            throw new TrueApiSessionVaultException("TRUE_API_SESSION_BINDING_INVALID");
        }

        var now = timeProvider.GetUtcNow();
        // A token without its own expiry gets nine hours. Any expiry must fall in (now, now plus
        // 10h05m], so a token expiring in 10h10m is rejected.
        var expiresAtUtc = token.ExpiresAtUtc ?? now.AddHours(9);
        if (expiresAtUtc <= now || expiresAtUtc > now.AddHours(10).AddMinutes(5))
        {
            token.Dispose();
            throw new TrueApiSessionVaultException("TRUE_API_SESSION_EXPIRY_INVALID");
        }
        // Authorization can only shorten the session: a 9-hour token with authorization valid for
        // 2 hours expires in 2 hours. An authorization time already past is rejected just below.
        if (authorizationValidUntilUtc.HasValue
            && authorizationValidUntilUtc.Value < expiresAtUtc)
        {
            expiresAtUtc = authorizationValidUntilUtc.Value;
        }
        if (expiresAtUtc <= now)
        {
            token.Dispose();
            throw new TrueApiSessionVaultException("TRUE_API_SESSION_EXPIRY_INVALID");
        }

        lock (sync)
        {
            // A scheduled install is allowed only if no unexpired session remains and the schedule
            // lies in the future. A plain install replaces any session unconditionally.
            if (scheduledUntilUtc is { } requestedSchedule)
            {
                EnforceExpirationUnsafe();
                if (session is not null || requestedSchedule <= timeProvider.GetUtcNow())
                {
                    token.Dispose();
                    throw new TrueApiSessionVaultException("TRUE_API_SCHEDULE_INSTALL_REJECTED");
                }
            }
            // Disposes the previous token and resets authority and schedule state before the new
            // entry is stored.
            ClearUnsafe();
            session = new SessionEntry(
                Guid.NewGuid(),
                tenantId,
                legalEntityId,
                certificateSha256.ToLowerInvariant(),
                expiresAtUtc,
                token);
            authorityProof = proof;
            scheduledAuthorityUntil = scheduledUntilUtc;
            // Without a proof, authority is never fresh for this session, because UpdateAuthority
            // also refuses while authorityProof is null.
            authorityFreshUntil = proof is null
                ? DateTimeOffset.MinValue
                : Min(expiresAtUtc, proof.CheckedAtUtc.AddMinutes(5));
            return new TrueApiSessionSnapshot(
                true,
                session.SessionId,
                expiresAtUtc,
                token.IsWindowsMemoryProtected);
        }
    }

    /// <summary>
    /// Creates a caller-owned copy that the trusted handler must explicitly
    /// dispose. The stored token is never disposed by the caller.
    /// </summary>
    internal byte[] CopyTokenForTrustedTransport(
        Guid sessionId,
        Guid tenantId,
        Guid legalEntityId)
    {
        lock (sync)
        {
            EnforceExpirationUnsafe();
            // No session and any id mismatch produce the same code, so callers cannot tell which
            // check failed.
            if (session is null
                || session.SessionId != sessionId
                || session.TenantId != tenantId
                || session.LegalEntityId != legalEntityId)
            {
                throw new TrueApiSessionVaultException("TRUE_API_SESSION_NOT_AVAILABLE");
            }
            return session.Token.CopyForTrustedTransport();
        }
    }

    internal void RequireFreshAuthority(Guid sessionId)
    {
        lock (sync)
        {
            EnforceExpirationUnsafe();
            // Fails when no proof is held, when the clock reads earlier than the proof check time,
            // or when the freshness window has ended.
            if (session?.SessionId != sessionId
                || authorityProof is null
                || timeProvider.GetUtcNow() < authorityProof.CheckedAtUtc
                || authorityFreshUntil <= timeProvider.GetUtcNow())
            {
                throw new TrueApiSessionVaultException("CHZ_SESSION_AUTHORITY_CHECK_REQUIRED");
            }
        }
    }

    internal byte[] CopyTokenForVerification(
        Guid sessionId,
        Guid tenantId,
        Guid legalEntityId)
    {
        lock (sync)
        {
            // Holding the lock across both calls keeps the authority check and the copy atomic.
            // Each inner call re-enters the same lock.
            RequireFreshAuthority(sessionId);
            return CopyTokenForTrustedTransport(sessionId, tenantId, legalEntityId);
        }
    }

    internal SessionAuthorityCheck? GetAuthorityCheck()
    {
        lock (sync)
        {
            EnforceExpirationUnsafe();
            return session is null || authorityProof is null
                ? null
                : new SessionAuthorityCheck(
                    session.SessionId,
                    session.ExpiresAtUtc,
                    authorityFreshUntil,
                    authorityProof);
        }
    }

    internal byte[] AttestDocumentSession(
        WithdrawalSessionReceipt requested,
        ReadOnlySpan<byte> deviceKey)
    {
        lock (sync)
        {
            // The token is copied only to run the document checks and is wiped at once. The
            // encoded receipt is built from the request fields, not from token bytes.
            var token = CopyTokenForDocument(
                requested.SessionId,
                requested.TenantId,
                requested.OwnerId,
                requested.CertificateSha256);
            CryptographicOperations.ZeroMemory(token);
            var checkedAt = timeProvider.GetUtcNow();
            // The receipt lives at most 90 seconds, and never past authority freshness or session
            // expiry. If freshness ends in 40 seconds, the receipt expires in 40 seconds.
            var expiresAt = Min(
                checkedAt.AddSeconds(90),
                Min(authorityFreshUntil, session!.ExpiresAtUtc));
            var content = requested with
            {
                CheckedAtUtc = checkedAt,
                ExpiresAtUtc = expiresAt,
            };
            return WithdrawalSessionReceiptCodec.Encode(content, deviceKey, checkedAt);
        }
    }

    internal byte[] CopyTokenForDocument(
        Guid sessionId,
        Guid tenantId,
        Guid legalEntityId,
        string signerCertificateSha256)
    {
        lock (sync)
        {
            RequireFreshAuthority(sessionId);
            // The signer hash must be 64 ASCII hex characters and equal the stored hash, ignoring
            // case.
            if (session is null
                || session.TenantId != tenantId
                || session.LegalEntityId != legalEntityId
                || signerCertificateSha256 is not { Length: 64 }
                || !signerCertificateSha256.All(char.IsAsciiHexDigit)
                || !string.Equals(
                    session.CertificateSha256,
                    signerCertificateSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new TrueApiSessionVaultException("WITHDRAWAL_SIGNER_SESSION_MISMATCH");
            }
            return session.Token.CopyForTrustedTransport();
        }
    }

    internal bool UpdateAuthority(
        Guid sessionId,
        DateTimeOffset checkedAt,
        DateTimeOffset validUntil)
    {
        lock (sync)
        {
            EnforceExpirationUnsafe();
            var now = timeProvider.GetUtcNow();
            // Refuses a check time in the future or earlier than the current proof, and a
            // validUntil that is not in the future. Refusal returns false and changes nothing.
            if (session?.SessionId != sessionId
                || authorityProof is null
                || checkedAt > now
                || checkedAt < authorityProof.CheckedAtUtc
                || validUntil <= now)
            {
                return false;
            }
            // Example: checked one minute ago, valid for ten more minutes, session expiring in an
            // hour gives freshness for four more minutes. A check six minutes old is stored but
            // returns false.
            authorityFreshUntil = Min(
                session.ExpiresAtUtc,
                Min(validUntil, checkedAt.AddMinutes(5)));
            authorityProof = authorityProof.WithCheckedAt(checkedAt);
            return authorityFreshUntil > now;
        }
    }

    internal void SuspendAuthority(Guid sessionId)
    {
        lock (sync)
        {
            if (session?.SessionId == sessionId)
            {
                // Only freshness is revoked. The session and proof stay, so a later
                // UpdateAuthority can restore it.
                authorityFreshUntil = DateTimeOffset.MinValue;
            }
        }
    }

    private static DateTimeOffset Min(
        DateTimeOffset left,
        DateTimeOffset right)
        => left < right ? left : right;

    internal void Clear()
    {
        lock (sync)
        {
            ClearUnsafe();
        }
    }

    /// <summary>
    /// A null id clears only when no session is held. A non-null id clears only that session, so a
    /// newer session with another id stays.
    /// </summary>
    internal void ClearIfMatches(Guid? expectedSessionId)
    {
        lock (sync)
        {
            if (session?.SessionId == expectedSessionId
                || (session is null && expectedSessionId is null))
            {
                ClearUnsafe();
            }
        }
    }

    internal bool RefreshScheduledAuthority(
        Guid sessionId,
        DateTimeOffset validUntilUtc)
    {
        lock (sync)
        {
            EnforceExpirationUnsafe();
            // Applies only to scheduled sessions. The new limit can move either way but is capped
            // at the session expiry.
            if (session?.SessionId != sessionId
                || scheduledAuthorityUntil is null
                || validUntilUtc <= timeProvider.GetUtcNow())
            {
                return false;
            }
            scheduledAuthorityUntil = Min(validUntilUtc, session.ExpiresAtUtc);
            return true;
        }
    }

    /// <summary>
    /// A session installed without a schedule stays in place even when its id matches.
    /// </summary>
    internal void ClearScheduledIfMatches(Guid sessionId)
    {
        lock (sync)
        {
            if (session?.SessionId == sessionId
                && scheduledAuthorityUntil is not null)
            {
                ClearUnsafe();
            }
        }
    }

    /// <summary>
    /// The Unsafe suffix means the caller must already hold sync. The session is cleared once
    /// either its expiry or its schedule time is reached.
    /// </summary>
    private void EnforceExpirationUnsafe()
    {
        var now = timeProvider.GetUtcNow();
        if (session is not null
            && (session.ExpiresAtUtc <= now
                || (scheduledAuthorityUntil is { } schedule && schedule <= now)))
        {
            ClearUnsafe();
        }
    }

    private void ClearUnsafe()
    {
        // Disposes the held token and resets every field to the empty state that GetStatusBinding
        // reports as (null, null).
        session?.Token.Dispose();
        session = null;
        authorityProof = null;
        scheduledAuthorityUntil = null;
        authorityFreshUntil = DateTimeOffset.MinValue;
    }

    public void Dispose()
    {
        Clear();
    }

    private sealed record SessionEntry(
        Guid SessionId,
        Guid TenantId,
        Guid LegalEntityId,
        string CertificateSha256,
        DateTimeOffset ExpiresAtUtc,
        SensitiveTrueApiToken Token);
}

/// <summary>
/// Reports presence, id, expiry and protected-memory state without exposing token bytes.
/// </summary>
internal sealed record TrueApiSessionSnapshot(
    bool Present,
    Guid? SessionId,
    DateTimeOffset? ExpiresAtUtc,
    bool WindowsMemoryProtected);

/// <summary>
/// The message is the same for every failure. Code is the only value that tells failures apart.
/// </summary>
internal sealed class TrueApiSessionVaultException : Exception
{
    internal TrueApiSessionVaultException(string code)
        : base("The True API in-memory session is unavailable.")
    {
        Code = code;
    }

    internal string Code { get; }
}
