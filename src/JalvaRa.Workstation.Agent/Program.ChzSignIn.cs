/*
 * Registers the sign-in services in dependency injection and maps the two browser authentication
 * routes. The settings decide the policy bootstrap options and whether the paired device identity
 * or a device token file supplies keys. They also decide whether TrueApiAuthenticationTransport
 * and TrueApiMchdTransport are enabled. Both routes hand the request and the state machine's
 * current binding to BrowserAuthenticationCeremony.
 */
using JalvaRa.Workstation.Agent.Contracts;
using JalvaRa.Workstation.Agent.Services;

namespace JalvaRa.Workstation.Agent;

internal static partial class Program
{
    // ЧЗ sign-in: the signed policy, the browser sign-in ceremony with its True API, signer admission and МЧД
    // transports, and the session expiry worker that revalidates the session's signer authority.
    static partial void AddChzSignIn(WebApplicationBuilder builder, AgentSettings settings)
    {
        // An empty token file path selects the paired device identity; any non-empty path selects
        // the file instead.
        var paired = settings.DeviceTokenFilePath.Length == 0;
        builder.Services.AddSingleton(new WorkstationPolicyBootstrapOptions
        {
            Enabled = settings.PolicyBootstrapEnabled,
            UsePairedDevice = paired,
            ServerBaseAddress = settings.ServerBaseAddress,
            WorkstationId = settings.WorkstationId,
            DeviceTokenFilePath = settings.DeviceTokenFilePath,
        });
        builder.Services.AddSingleton<WorkstationPolicyBootstrapWorker>();
        // Resolving the registered singleton makes the hosted service and every other consumer
        // share one instance.
        builder.Services.AddHostedService(services => services.GetRequiredService<WorkstationPolicyBootstrapWorker>());
        builder.Services.AddSingleton<IAgentSignerAdmissionTransport>(services =>
        {
            var pairing = services.GetRequiredService<DevicePairingClient>();
            // The key source runs on each call, not at registration. In paired mode it reads the
            // transport identity, returns its PolicyKey and disposes it. In file mode it throws
            // DEVICE_TOKEN_FILE_REJECTED when the read returns null.
            return new AgentSignerAdmissionTransport(
                TrueApiAuthenticationTransport.CreateHandler(),
                paired
                    ? () =>
                    {
                        using var identity = pairing.ReadTransportIdentity();
                        return identity.PolicyKey();
                    }
                    : () => DeviceTokenFile.Read(settings.DeviceTokenFilePath, 512)
                        ?? throw new PolicyBootstrapException("DEVICE_TOKEN_FILE_REJECTED"),
                TimeProvider.System,
                paired);
        });
        // Built once at registration and enabled only when TrueApiProductionEnabled is set.
        builder.Services.AddSingleton<ITrueApiAuthenticationTransport>(TrueApiAuthenticationTransport.Create(
            new TrueApiAuthenticationTransportOptions { Enabled = settings.TrueApiProductionEnabled }));
        builder.Services.AddSingleton(TrueApiMchdTransport.Create(
            new TrueApiMchdTransportOptions { Enabled = settings.TrueApiProductionEnabled }, TimeProvider.System));
        builder.Services.AddSingleton<BrowserAuthenticationCeremony>();
        builder.Services.AddSingleton<SessionAuthorityRevalidator>();
        builder.Services.AddHostedService<SessionExpiryWorker>();
    }

    static partial void MapChzSignIn(WebApplication app)
    {
        // The binding is read from the state machine on every request.
        app.MapPost("/v1/chz/browser-auth/begin", (BeginBrowserAuthenticationRequest request,
            BrowserAuthenticationCeremony ceremony, AgentStateMachine state, CancellationToken ct) =>
            ceremony.BeginAsync(request, state.GetBrowserAuthenticationBinding(), ct));
        app.MapPost("/v1/chz/browser-auth/complete", (CompleteBrowserAuthenticationRequest request,
            BrowserAuthenticationCeremony ceremony, AgentStateMachine state, CancellationToken ct) =>
            ceremony.CompleteAsync(request, state.GetBrowserAuthenticationBinding(), ct));
    }
}
