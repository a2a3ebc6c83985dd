/*
 * Two immutable positional records that System.Text.Json can turn into JSON bodies describing the
 * agent's status. Each constructor parameter becomes a property whose JSON key is fixed by its
 * JsonPropertyName attribute, so renaming a C# property leaves the wire format unchanged, while
 * editing a key string changes it. Both records share the keys schema, agentVersion, runtimeMode,
 * productionEnabled, upstreamRequestsSent and secretValuesExposed.
 */
using System;
using System.Text.Json.Serialization;

namespace JalvaRa.Workstation.Agent.Contracts;

/// <summary>
/// Holds feature and credential flags as booleans, request and lease tallies as int counters, and
/// the worker's last update as a non-nullable DateTimeOffset, so the worker timestamp key is always
/// written with some value.
/// </summary>
internal sealed record AgentHealthResponse(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("agentVersion")] string AgentVersion,
    [property: JsonPropertyName("runtimeMode")] string RuntimeMode,
    [property: JsonPropertyName("trustedPolicyContractValidated")] bool TrustedPolicyContractValidated,
    [property: JsonPropertyName("trueApiRamProtectionAvailable")] bool TrueApiRamProtectionAvailable,
    [property: JsonPropertyName("trueApiTokenPresent")] bool TrueApiTokenPresent,
    [property: JsonPropertyName("productionEnabled")] bool ProductionEnabled,
    [property: JsonPropertyName("upstreamRequestsSent")] int UpstreamRequestsSent,
    [property: JsonPropertyName("verificationWorkerEnabled")] bool VerificationWorkerEnabled,
    [property: JsonPropertyName("verificationWorkerPhase")] string VerificationWorkerPhase,
    [property: JsonPropertyName("verificationWorkerCircuitOpen")] bool VerificationWorkerCircuitOpen,
    [property: JsonPropertyName("verificationWorkerLastSafeCode")] string VerificationWorkerLastSafeCode,
    [property: JsonPropertyName("trueApiLastSafeCode")] string TrueApiLastSafeCode,
    [property: JsonPropertyName("verificationWorkerLastUpdatedAtUtc")] DateTimeOffset VerificationWorkerLastUpdatedAtUtc,
    [property: JsonPropertyName("claimRequestsSent")] int ClaimRequestsSent,
    [property: JsonPropertyName("leasesReceived")] int LeasesReceived,
    [property: JsonPropertyName("completionRequestsSent")] int CompletionRequestsSent,
    [property: JsonPropertyName("secretValuesExposed")] bool SecretValuesExposed,
    [property: JsonPropertyName("agentBuildRevision")] string AgentBuildRevision,
    [property: JsonPropertyName("placeDirectoryEnabled")] bool PlaceDirectoryEnabled,
    [property: JsonPropertyName("documentSubmissionEnabled")] bool DocumentSubmissionEnabled);

/// <summary>
/// Unlike the health record, policyEpoch, sessionId and sessionExpiresAtUtc are nullable value
/// types here. When no epoch or session is set, they are written as JSON null under default
/// serializer options, rather than as zero or an empty Guid.
/// </summary>
internal sealed record AgentStateResponse(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("agentVersion")] string AgentVersion,
    [property: JsonPropertyName("runtimeMode")] string RuntimeMode,
    [property: JsonPropertyName("phase")] string Phase,
    [property: JsonPropertyName("policyEpoch")] long? PolicyEpoch,
    [property: JsonPropertyName("tenantSelected")] bool TenantSelected,
    [property: JsonPropertyName("certificateSelected")] bool CertificateSelected,
    [property: JsonPropertyName("sessionId")] Guid? SessionId,
    [property: JsonPropertyName("sessionExpiresAtUtc")] DateTimeOffset? SessionExpiresAtUtc,
    [property: JsonPropertyName("probeStage")] string ProbeStage,
    [property: JsonPropertyName("productionEnabled")] bool ProductionEnabled,
    [property: JsonPropertyName("upstreamRequestsSent")] int UpstreamRequestsSent,
    [property: JsonPropertyName("secretValuesExposed")] bool SecretValuesExposed);
