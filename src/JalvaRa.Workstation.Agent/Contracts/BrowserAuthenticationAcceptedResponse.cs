/*
 * Positional record holding a schema string, an attempt identifier, a result code, nine boolean
 * flags and an upstream request count, compared by value.
 */
namespace JalvaRa.Workstation.Agent.Contracts;

internal sealed record BrowserAuthenticationAcceptedResponse(
    string Schema,
    Guid AuthenticationAttemptId,
    string ResultCode,
    bool CapabilityConsumed,
    bool SignatureEnvelopeAccepted,
    bool LocalVerificationReported,
    bool AttachedContentMatchReported,
    bool TrueApiAuthenticationCompleted,
    bool TrueApiTokenReturned,
    bool TrueApiTokenPersisted,
    bool ProductionEnabled,
    int UpstreamRequestsSent,
    bool SecretValuesExposed);
