using JalvaRa.Contracts.TrueApi;
using JalvaRa.Workstation;
namespace JalvaRa.Workstation.Agent.Services;
internal sealed record WithdrawalBrowserChallenge(
    Guid Nonce,
    Guid TenantId,
    Guid DeviceId,
    Guid OwnerId,
    Guid EmployeeId,
    Guid DocumentId,
    long Revision,
    string CertificateSha256,
    DateTimeOffset ExpiresAtUtc,
    string OwnerInn,
    string Kpp,
    Guid FiasId
);
internal sealed class WithdrawalReadbackWorker : BackgroundService
{
    private WithdrawalSubmissionClient _client;
    public WithdrawalReadbackWorker(WithdrawalSubmissionClient client)
    {
        _client = client;
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(
            30));
        while (await timer.WaitForNextTickAsync(
            stoppingToken))
        {
            try
            {
                await _client.RefreshReadbacksAsync(
                    stoppingToken);
            }
            catch (Exception exception) when (
                exception is AgentStateException or
                PolicyBootstrapException or
                TrueApiSessionVaultException or
                TrueApiDocumentReadbackException or
                HttpRequestException or
                System.Text.Json.JsonException or
                InvalidOperationException or
                OperationCanceledException)
            {
                if (stoppingToken.IsCancellationRequested)
                    return;
            }
        }
    }
}
