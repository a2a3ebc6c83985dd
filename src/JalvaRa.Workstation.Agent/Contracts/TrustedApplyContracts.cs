/*
 * Immutable positional records hold request data for policy, tenant and certificate selection, and
 * session start and end, each with its own Schema string and value-based equality.
 */
using System.Text.Json;

namespace JalvaRa.Workstation.Agent.Contracts;

/// <summary>
/// Epoch, shift limit and validity window are stored as given, with no range or ordering check in
/// the record.
/// </summary>
internal sealed record TrustedApplyPolicyRequest(
    string Schema,
    string Mode,
    string WorkstationId,
    string MinimumAgentVersion,
    long PolicyEpoch,
    int MaximumShiftMinutes,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    IReadOnlyList<AllowedTenantDto> AllowedTenants);

internal sealed record SelectTenantRequest(
    string Schema,
    Guid TenantId,
    Guid LegalEntityId);

internal sealed record SelectCertificateRequest(
    string Schema,
    Guid TenantId,
    string CertificateSha256,
    string CarrierType,
    DateTimeOffset ValidFromUtc,
    DateTimeOffset ValidToUtc,
    bool HasPrivateKey,
    bool DigitalSignatureEnabled);

/// <summary>
/// TenantId and CertificateSha256 have the same types as in SelectCertificateRequest.
/// </summary>
internal sealed record StartSessionRequest(
    string Schema,
    Guid TenantId,
    string CertificateSha256,
    int RequestedShiftMinutes,
    bool OperatorConfirmedMockSession);

internal sealed record EndSessionRequest(
    string Schema,
    Guid SessionId,
    string Reason);
