/*
 * Opens a scheduled authentication window on Windows. It refreshes policy, returns null if the
 * window is no longer current, then finds a certificate by its SHA-256 value and passes the
 * ceremony the certificate's UTC validity range and a callback that signs challenges with it.
 * Cryptographic failures become CHZ_SCHEDULE_CERTIFICATE_UNAVAILABLE (403).
 */
using System.Security.Cryptography.X509Certificates;

namespace JalvaRa.Workstation.Agent.Services;

internal sealed class WindowsScheduledChzAuthenticator : IScheduledChzAuthenticator
{
    private BrowserAuthenticationCeremony ceremony;
    private WorkstationPolicyBootstrapWorker policy;
    private TimeProvider clock;

    public WindowsScheduledChzAuthenticator(
        BrowserAuthenticationCeremony ceremony,
        WorkstationPolicyBootstrapWorker policy,
        TimeProvider clock)
    {
        this.ceremony = ceremony;
        this.policy = policy;
        this.clock = clock;
    }

    public async Task<Guid?> OpenAsync(
        ScheduledChzWindow window,
        CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            throw new AgentStateException("CHZ_SCHEDULE_WINDOWS_REQUIRED", 403);

        await policy.RefreshForAuthenticationAsync(cancellationToken);
        if (!window.IsCurrent(clock.GetUtcNow(), window.LegalEntityId))
            return null;

        try
        {
            // The certificate is disposed when this method returns, after the awaited ceremony has
            // finished, so the signing callback is only valid during OpenScheduledAsync.
            using var certificate = WindowsScheduledChzSigner.FindCertificate(
                window.CertificateSha256,
                clock.GetUtcNow());
            return await ceremony.OpenScheduledAsync(
                window,
                certificate.NotBefore.ToUniversalTime(),
                certificate.NotAfter.ToUniversalTime(),
                challenge =>
                {
                    if (!OperatingSystem.IsWindows())
                        throw new AgentStateException("CHZ_SCHEDULE_WINDOWS_REQUIRED", 409);
                    return WindowsScheduledChzSigner.Sign(certificate, challenge);
                },
                cancellationToken);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            throw new AgentStateException("CHZ_SCHEDULE_CERTIFICATE_UNAVAILABLE", 403);
        }
    }
}
