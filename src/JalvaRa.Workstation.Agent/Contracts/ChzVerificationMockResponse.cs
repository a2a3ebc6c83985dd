namespace JalvaRa.Workstation.Agent.Contracts;

/// <summary>
/// Контракт локального Agent API: ответ mock-only проверки кода маркировки ЧЗ.
/// </summary>
internal sealed record ChzVerificationMockResponse(
    string Schema,
    Guid VerificationId,
    string ResultCode,
    string ExecutionMode,
    bool StructuralIntegrityConfirmed,
    bool DigestConfirmed,
    bool GtinConfirmed,
    bool TrueApiRequestContractConfirmed,
    bool TrueApiResponseContractConfirmed,
    bool TrueApiAuthenticationContractConfirmed,
    int UpstreamRequestsSent,
    bool ProductionEnabled,
    bool MarkingCodeReturned,
    bool MarkingCodePersisted,
    bool SecretValuesExposed);
