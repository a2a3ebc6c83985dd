/*
 * Defines a two-step authentication exchange: fetch a challenge, then submit an attached Base64
 * signature and organisation INN against it, alongside outcome and status enums.
 */
namespace JalvaRa.Workstation.Agent.Services;

internal enum TrueApiVerificationOutcome
{
    Verified,
    Rejected,
    Ambiguous
}

internal enum TrueApiMchdStatus
{
    Active,
    Created,
    Processing,
    Expired,
    Revoked,
    Rejected,
    RegistryUnavailable,
    NotFound,
    NotYetValid,
    Ambiguous
}

internal interface ITrueApiAuthenticationTransport
{
    bool Enabled { get; }

    Task<TrueApiChallenge> GetChallengeAsync(
        CancellationToken cancellationToken);

    /// <summary>
    /// Needs a TrueApiChallenge, and GetChallengeAsync is the only member here that produces one.
    /// </summary>
    Task<TrueApiAuthenticationResult> CompleteAsync(
        TrueApiChallenge challenge,
        string attachedSignatureBase64,
        string organisationInn,
        CancellationToken cancellationToken);
}
