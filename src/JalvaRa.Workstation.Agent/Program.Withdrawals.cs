/*
 * Registers the places directory client, the withdrawal submission client and the readback worker
 * according to the settings flags, and maps their POST routes.
 */
using JalvaRa.Workstation.Agent.Services;

namespace JalvaRa.Workstation.Agent;

// Withdrawals and places: the places directory, the withdrawal submit flow and its readback worker.
internal static partial class Program
{
    static partial void AddWithdrawals(WebApplicationBuilder builder, AgentSettings settings)
    {
        // The directory client exists only under PlaceDirectoryEnabled, and MapWithdrawals maps
        // its routes under the same flag, so those routes never ask for an unregistered service.
        if (settings.PlaceDirectoryEnabled)
        {
            builder.Services.AddSingleton(services => new PlaceDirectoryClient(
                services.GetRequiredService<DevicePairingClient>(),
                services.GetRequiredService<TrueApiSessionVault>(),
                TrueApiDocumentReadbackTransport.CreateHardened(true)));
        }
        // Always registered; DocumentSubmissionEnabled is passed to the client and to both of its
        // transports.
        builder.Services.AddSingleton(services => new WithdrawalSubmissionClient(
            settings.DocumentSubmissionEnabled,
            services.GetRequiredService<DevicePairingClient>(),
            services.GetRequiredService<TrueApiSessionVault>(),
            CreateServerClient(settings),
            TrueApiDocumentSubmissionTransport.CreateHardened(settings.DocumentSubmissionEnabled),
            TrueApiDocumentReadbackTransport.CreateHardened(settings.DocumentSubmissionEnabled)));
        if (settings.DocumentSubmissionEnabled)
        {
            builder.Services.AddHostedService<WithdrawalReadbackWorker>();
        }
    }

    static partial void MapWithdrawals(WebApplication app)
    {
        // Reads AgentSettings from the container, so it must be registered there before mapping.
        if (app.Services.GetRequiredService<AgentSettings>().PlaceDirectoryEnabled)
        {
            app.MapPost("/v1/places/context", (PlaceDirectoryClient places) => places.Context());
            // The read routes pass status 502 to Refusal, while submit passes 409.
            app.MapPost("/v1/places/directory", (PlaceDirectoryClient places, CancellationToken ct) =>
                Refusal(() => places.PlacesAsync(ct), 502));
        }
        app.MapPost("/v1/withdrawals/context", (WithdrawalSubmissionClient withdrawals) => withdrawals.Context());
        app.MapPost("/v1/withdrawals/places", (WithdrawalSubmissionClient withdrawals, CancellationToken ct) =>
            Refusal(() => withdrawals.PlacesAsync(ct), 502));
        app.MapPost("/v1/withdrawals/submit", (WithdrawalBrowserChallenge challenge, WithdrawalSubmissionClient withdrawals,
            CancellationToken ct) => Refusal(() => withdrawals.SubmitAsync(challenge, ct), 409));
    }
}
