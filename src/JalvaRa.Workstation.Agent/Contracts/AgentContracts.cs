/*
 * Declares JSON contracts for the agent: two enums written as member-name strings, a pairing-start
 * request, and an error response record.
 */
using System.Text.Json.Serialization;

namespace JalvaRa.Workstation.Agent.Contracts;

/// <summary>
/// Values travel by name, so renaming a member changes the JSON text that existing clients must
/// match.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AgentPhase>))]
internal enum AgentPhase
{
    AwaitingPolicy,
    UpdateRequired,
    PolicyRejected,
    Ready,
    TenantSelected,
    CertificateSelected,
    SessionActive,
    SessionExpired,
    SessionEnded
}

internal sealed record PairingStartRequest(int Capabilities = 3);

internal sealed record AgentErrorResponse(
    string Schema,
    string Code,
    bool Retryable,
    bool ProductionEnabled,
    int UpstreamRequestsSent,
    bool SecretValuesExposed);

[JsonConverter(typeof(JsonStringEnumConverter<ChzProbeStage>))]
internal enum ChzProbeStage
{
    None,
    ModsListContractValidated,
    ParticipantsContractValidated
}
