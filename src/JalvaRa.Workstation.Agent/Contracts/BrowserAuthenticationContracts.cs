/*
 * Immutable records for a browser authentication exchange: a begin request with tenant, legal
 * entity and certificate hash, an optional context request, a challenge response with expiry, and
 * a completion request carrying a Base64 signature tied to the challenge hash.
 */
using System.Text.Json.Serialization;

namespace JalvaRa.Workstation.Agent.Contracts;

internal sealed record BeginBrowserAuthenticationRequest(
    string Schema,
    Guid TenantId,
    Guid LegalEntityId,
    string CertificateSha256,
    string? WorkstationLoginGrant = null)
{
    /// <summary>
    /// Replaces the record's default ToString, which would print every member, so the optional
    /// login grant never appears in logs or debugger output.
    /// </summary>
    public override string ToString() => "BeginBrowserAuthenticationRequest([PROTECTED LOGIN GRANT])";
}

internal sealed record BrowserAuthenticationContextRequest(
    string Schema,
    Guid? TenantId = null,
    Guid? LegalEntityId = null);

/// <summary>
/// Both booleans only carry the sender's own claims; nothing in this record checks them.
/// </summary>
internal sealed record CompleteBrowserAuthenticationRequest(
    string Schema,
    Guid AuthenticationAttemptId,
    string Capability,
    Guid TenantId,
    Guid LegalEntityId,
    string CertificateSha256,
    string ChallengeSha256,
    string AttachedSignatureBase64,
    bool AttachedSignatureVerifiedLocally,
    bool AttachedContentMatchesChallenge);

internal sealed record BrowserAuthenticationChallengeResponse(
    string Schema,
    Guid AuthenticationAttemptId,
    string Challenge,
    string Capability,
    DateTimeOffset ExpiresAtUtc,
    bool CapabilityReturned,
    bool TrueApiTokenReturned,
    bool ProductionEnabled,
    int UpstreamRequestsSent,
    bool SecretValuesExposed);
