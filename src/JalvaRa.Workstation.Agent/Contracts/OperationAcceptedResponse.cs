namespace JalvaRa.Workstation.Agent.Contracts;

/// <summary>
/// Контракт локального Agent API: ответ на принятую локальную операцию.
/// </summary>
internal sealed record OperationAcceptedResponse(
    string Schema,
    string Phase,
    string ResultCode,
    Guid? SessionId,
    DateTimeOffset? SessionExpiresAtUtc,
    bool ProductionEnabled,
    int UpstreamRequestsSent,
    bool SecretValuesExposed);
