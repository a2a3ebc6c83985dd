namespace JalvaRa.Workstation.Agent.Contracts;

/// <summary>
/// Контракт локального Agent API: ответ mock-only проверки цепочки ЧЗ.
/// </summary>
internal sealed record ChzProbeResponse(
    string Schema,
    string Probe,
    string ProbeStage,
    string ResultCode,
    string ExecutionMode,
    IReadOnlyList<string> MockItems,
    int UpstreamRequestsSent,
    bool ProductionEnabled,
    bool TokenReturned,
    bool SecretValuesExposed);
