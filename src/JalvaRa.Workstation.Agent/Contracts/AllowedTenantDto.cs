/*
 * Record types that give the JSON shape of a policy request, mapping each camelCase JSON property
 * name onto a C# property; an ApplyPolicyRequest carries a list of AllowedTenantDto entries.
 */
using System.Text.Json.Serialization;

namespace JalvaRa.Workstation.Agent.Contracts;

/// <summary>
/// Certificate values under allowedCertificateSha256 are plain strings, and nothing here checks
/// their format or count.
/// </summary>
internal sealed record AllowedTenantDto(
    [property: JsonPropertyName("tenantId")] Guid TenantId,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("organisationInn")] string OrganisationInn,
    [property: JsonPropertyName("allowedCertificateSha256")] IReadOnlyList<string>
        AllowedCertificateSha256);

/// <summary>
/// The issue and expiry times are only carried here, and this record does not check their order.
/// </summary>
internal sealed record ApplyPolicyRequest(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("minimumAgentVersion")] string MinimumAgentVersion,
    [property: JsonPropertyName("policyEpoch")] long PolicyEpoch,
    [property: JsonPropertyName("maximumShiftMinutes")] int MaximumShiftMinutes,
    [property: JsonPropertyName("issuedAtUtc")] DateTimeOffset IssuedAtUtc,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc,
    [property: JsonPropertyName("allowedTenants")] IReadOnlyList<AllowedTenantDto>
        AllowedTenants);
