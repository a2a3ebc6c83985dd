/*
 * Holds an immutable record binding one session to a tenant, legal entity, certificate hash and
 * expiry.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace JalvaRa.Workstation.Agent.Services;

/// <summary>
/// Record equality compares all five values, including the expiry instant.
/// </summary>
internal sealed record ProductionSessionBinding(
    Guid SessionId,
    Guid TenantId,
    Guid LegalEntityId,
    string CertificateSha256,
    DateTimeOffset ExpiresAtUtc);
