/*
 * Registers the verification queue worker, its hardened transport, and the scheduled runner and
 * worker, then maps one mock validation route.
 */
using JalvaRa.Workstation.Agent.Services;

namespace JalvaRa.Workstation.Agent;

internal static partial class Program
{
    static partial void AddChzVerification(WebApplicationBuilder builder, AgentSettings settings)
    {
        // An empty token file path means the paired identity is used; VerificationPollSeconds = 5
        // gives a 5-second poll interval.
        builder.Services.AddSingleton(new ChzVerificationQueueWorkerOptions
        {
            Enabled = settings.VerificationWorkerEnabled,
            UsePairedDevice = settings.DeviceTokenFilePath.Length == 0,
            ServerBaseAddress = settings.ServerBaseAddress,
            WorkstationId = settings.WorkstationId,
            DeviceTokenFilePath = settings.DeviceTokenFilePath,
            PollInterval = TimeSpan.FromSeconds(settings.VerificationPollSeconds),
        });
        // Enabled by the same flag as the worker, and given the telemetry resolved from the
        // container.
        builder.Services.AddSingleton(services => TrueApiVerificationTransport.CreateHardened(
            new TrueApiVerificationTransportOptions { Enabled = settings.VerificationWorkerEnabled },
            TimeProvider.System,
            services.GetRequiredService<ChzVerificationWorkerTelemetry>()));
        builder.Services.AddHostedService<ChzVerificationQueueWorker>();
        builder.Services.AddSingleton<IScheduledChzAuthenticator, WindowsScheduledChzAuthenticator>();
        builder.Services.AddSingleton<ScheduledChzRunner>();
        // Constructed by hand because it also needs a server client built from the settings.
        builder.Services.AddHostedService(services => new ScheduledChzWorker(
            services.GetRequiredService<ScheduledChzRunner>(),
            services.GetRequiredService<DevicePairingClient>(),
            CreateServerClient(settings),
            services.GetRequiredService<ILogger<ScheduledChzWorker>>()));
    }

    static partial void MapChzVerification(WebApplication app)
    {
        app.MapPost("/v1/chz/verification/mock/validate", async (HttpRequest request, AgentStateMachine state, CancellationToken ct) =>
        {
            // The item is disposed once validation returns.
            using var item = await MockVerificationRequestReader.ReadAsync(request, ct);
            return state.ValidateMockVerification(item);
        });
    }
}
