/*
 * Keeps a scheduled vault session open only while the caller keeps observing a current shift
 * window. ObserveAsync validates the window and revokes when it is stale or belongs to another
 * shift. Otherwise it extends the active session's authority to the window's ValidUntilUtc where
 * it can, or else opens a new session through the authenticator at most once a minute. The
 * runner's fields remember the active window and session, the next retry time, and a shift whose
 * issuance outcome is unknown. Revoke clears the vault session only if it is still the one this
 * runner opened.
 */
namespace JalvaRa.Workstation.Agent.Services;

internal sealed record ScheduledChzWindow(
    Guid LegalEntityId,
    long Revision,
    string CertificateSha256,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    DateTimeOffset ValidUntilUtc)
{
    /// <summary>
    /// Example with now at 12:00: StartUtc must fall after 12:00 two days earlier and no later than
    /// 12:30. EndUtc must lie after now and within 26 hours of the start. ValidUntilUtc must be
    /// after now, not past EndUtc, and no later than 12:00:25, so each window stays current for at
    /// most 25 seconds.
    /// </summary>
    internal bool IsCurrent(DateTimeOffset now, Guid owner) =>
        LegalEntityId == owner &&
        owner != Guid.Empty &&
        Revision > 0 &&
        CertificateSha256 is { Length: 64 } &&
        CertificateSha256.All(char.IsAsciiHexDigit) &&
        StartUtc > now.AddDays(-2) && StartUtc <= now.AddMinutes(30) &&
        EndUtc > StartUtc && EndUtc <= StartUtc.AddHours(26) && EndUtc > now &&
        ValidUntilUtc > now && ValidUntilUtc <= EndUtc &&
        ValidUntilUtc <= now.AddSeconds(25);

    /// <summary>
    /// Leaves out ValidUntilUtc, which the record's generated equality would compare, so a reissued
    /// window with a later validity still counts as the same shift.
    /// </summary>
    internal bool SameShift(ScheduledChzWindow other) =>
        LegalEntityId == other.LegalEntityId && Revision == other.Revision &&
        StartUtc == other.StartUtc && EndUtc == other.EndUtc &&
        string.Equals(CertificateSha256, other.CertificateSha256, StringComparison.Ordinal);
}

internal sealed class ScheduledChzRunner
{
    private readonly TrueApiSessionVault vault;
    private readonly TimeProvider clock;
    private readonly IScheduledChzAuthenticator authenticator;
    private ScheduledChzWindow? activeWindow;
    private Guid? activeSessionId;
    private DateTimeOffset retryAt;
    private ScheduledChzWindow? unknownOutcome;

    public ScheduledChzRunner(
        TrueApiSessionVault vault,
        TimeProvider clock,
        IScheduledChzAuthenticator authenticator)
    {
        this.vault = vault;
        this.clock = clock;
        this.authenticator = authenticator;
    }

    internal async Task ObserveAsync(
        ScheduledChzWindow? window,
        Guid owner,
        CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        if (window?.IsCurrent(now, owner) != true)
        {
            Revoke();
            return;
        }

        var activeWindow = this.activeWindow;
        if (activeWindow is not null && !activeWindow.SameShift(window))
        {
            Revoke();
        }

        // With a session already open, the only work is extending it; when the refresh fails, the
        // runner falls through to opening a new one.
        if (activeSessionId is { } activeId
            && vault.RefreshScheduledAuthority(activeId, window.ValidUntilUtc))
        {
            return;
        }
        var snapshot = vault.GetSnapshot();
        // No new session is opened while the vault already holds one, within a minute of the
        // previous attempt, or for a shift whose last issuance outcome is unknown; Revoke does not
        // clear that last marker.
        if (snapshot.Present || now < retryAt || unknownOutcome?.SameShift(window) == true)
        {
            return;
        }
        // Set before the await, so a failing or throwing OpenAsync still holds the next attempt
        // back for one minute.
        retryAt = now.AddMinutes(1);

        Guid? sessionId;
        try
        {
            sessionId = await authenticator.OpenAsync(window, ct);
        }
        catch (AgentStateException exception)
            when (exception.Code == "TOKEN_ISSUANCE_OUTCOME_UNKNOWN")
        {
            // Records the shift before rethrowing, so observations of that same shift skip
            // issuance while this record stands.
            unknownOutcome = window;
            throw;
        }
        if (sessionId is not { } opened)
        {
            return;
        }

        // The result is discarded when the call was cancelled, the shift has ended, or the vault
        // now holds a different session; ClearScheduledIfMatches removes only the session just
        // opened.
        if (ct.IsCancellationRequested || clock.GetUtcNow() >= window.EndUtc
            || vault.GetSnapshot().SessionId != opened)
        {
            vault.ClearScheduledIfMatches(opened);
            return;
        }
        this.activeWindow = window;
        activeSessionId = opened;
    }

    /// <summary>
    /// Resetting retryAt to MinValue lets the next current window attempt issuance at once.
    /// </summary>
    internal void Revoke()
    {
        if (activeSessionId is { } sessionId)
        {
            vault.ClearScheduledIfMatches(sessionId);
        }

        activeSessionId = null;
        activeWindow = null;
        retryAt = DateTimeOffset.MinValue;
    }
}
