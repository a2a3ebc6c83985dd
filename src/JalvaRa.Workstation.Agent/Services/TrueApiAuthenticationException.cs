namespace JalvaRa.Workstation.Agent.Services;

// Carries only a safe code and flags; never the challenge, signature or token.
internal sealed class TrueApiAuthenticationException(
    string safeCode,
    bool challengeReceived,
    bool tokenReceived,
    bool expireDateReceived,
    bool retryable = false,
    bool upstreamRequestSent = false,
    bool outcomeUnknown = false) : Exception("The True API authentication failed.")
{
    internal string SafeCode { get; } = safeCode;

    internal bool ChallengeReceived { get; } = challengeReceived;

    internal bool TokenReceived { get; } = tokenReceived;

    internal bool ExpireDateReceived { get; } = expireDateReceived;

    internal bool Retryable { get; } = retryable;

    internal bool UpstreamRequestSent { get; } = upstreamRequestSent;

    internal bool OutcomeUnknown { get; } = outcomeUnknown;
}
