namespace JalvaRa.Workstation.Agent.Services;

// The signer-authority evidence behind a production True API session.
internal sealed record SessionAuthorityProof(
    AgentAuthenticationBinding Binding,
    string Challenge,
    string Signature,
    bool RequiresMchd,
    DateTimeOffset CheckedAtUtc,
    long? ScheduleRevision = null,
    string? RecheckTicket = null)
{
    internal SessionAuthorityProof WithCheckedAt(DateTimeOffset checkedAtUtc) =>
        this with { CheckedAtUtc = checkedAtUtc };

    public override string ToString() => "SessionAuthorityProof([REDACTED])";
}

internal sealed record SessionAuthorityCheck(
    Guid SessionId,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset AuthorityFreshUntilUtc,
    SessionAuthorityProof Proof);
