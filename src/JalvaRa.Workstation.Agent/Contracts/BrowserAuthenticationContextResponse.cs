/*
 * Positional record pairing tenant and legal entity identifiers with a read-only list of allowed
 * certificate hashes and a selected hash that may be null.
 */
namespace JalvaRa.Workstation.Agent.Contracts;

internal sealed record BrowserAuthenticationContextResponse(
    string Schema,
    Guid TenantId,
    Guid LegalEntityId,
    IReadOnlyList<string> AllowedCertificateSha256,
    string? SelectedCertificateSha256,
    bool ProductionEnabled,
    int UpstreamRequestsSent,
    bool SecretValuesExposed);
