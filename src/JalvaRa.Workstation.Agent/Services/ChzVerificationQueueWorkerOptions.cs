/*
 * Init-only settings record for a queue worker, where unset values default to the bootstrap's
 * required server address, empty strings and a five-second poll interval.
 */
namespace JalvaRa.Workstation.Agent.Services;

internal sealed record ChzVerificationQueueWorkerOptions
{
    internal bool Enabled { get; init; }
    internal bool UsePairedDevice { get; init; }
    /// <summary>
    /// Shares the bootstrap options' required address unless a caller overrides it with an
    /// initializer.
    /// </summary>
    internal Uri ServerBaseAddress { get; init; } =
        WorkstationPolicyBootstrapOptions.RequiredServerBaseAddress;
    internal string WorkstationId { get; init; } = string.Empty;
    internal string DeviceTokenFilePath { get; init; } = string.Empty;
    internal TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(5);
}
