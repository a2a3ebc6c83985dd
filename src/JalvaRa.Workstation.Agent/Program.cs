/*
 * Hosts the workstation agent as a loopback-only HTTP service, unless the arguments ask for the
 * self-test or a sandbox pilot command, which run and return their own exit code instead. For a
 * normal start it prepares the settings directory, migrates the stored server address, loads
 * settings, and registers shared singletons before each feature area adds its own services. The
 * request pipeline is built in a fixed order: the loopback security check, then a translator that
 * turns AgentStateException into a JSON error, then static files, then the API routes. Pairing
 * routes call DevicePairingClient, and most other routes call the single AgentStateMachine.
 */
using JalvaRa.Shared.Devices;
using JalvaRa.Workstation.Agent.Contracts;
using JalvaRa.Workstation.Agent.Security;
using JalvaRa.Workstation.Agent.Services;
using Microsoft.AspNetCore.DataProtection;

namespace JalvaRa.Workstation.Agent;

internal static partial class Program
{
    /// <summary>
    /// Schema tag carried by every JSON error body that the exception translator below writes.
    /// </summary>
    private const string ErrorSchema = "velrinix.workstation-agent.error.v1";

    internal static async Task<int> Main(string[] args)
    {
        // The list pattern matches only when "--self-test" is the sole argument; any extra
        // argument falls through to the normal start.
        if (args is ["--self-test"])
        {
            return await AgentSelfTest.RunAsync();
        }
        // Matches when the first argument is the pilot command, whatever follows it, and passes
        // all the arguments on.
        if (args is [ChzSandboxPilot.Command, ..]) return await ChzSandboxPilot.RunCommandAsync(args);

        Directory.CreateDirectory(AgentSettings.Directory);
        // Migration runs before Load so the settings read next already hold the rewritten address;
        // the outcome is only logged later because the app logger exists only after Build.
        var migrated = VelrinixServerAddresses.MigrateSettingsFile(AgentSettings.FilePath);
        var settings = AgentSettings.Load(AgentSettings.FilePath);
        var security = new LoopbackSecurityOptions { Port = settings.Port };

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
        });
        // Kestrel listens only on IPAddress.Loopback at the configured port, so other machines
        // cannot connect; the server header is dropped and request bodies are capped at the shared
        // security limit.
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.AddServerHeader = false;
            kestrel.Limits.MaxRequestBodySize = LoopbackSecurityOptions.MaximumRequestBodyBytes;
            kestrel.Listen(IPAddress.Loopback, settings.Port);
        });
        // Makes minimal-API binding failures throw instead of answering a plain 400, so malformed
        // request bodies surface as exceptions.
        builder.Services.Configure<RouteHandlerOptions>(options => options.ThrowOnBadRequest = true);
        builder.Services.AddSingleton(settings);
        builder.Services.AddSingleton(security);
        builder.Services.AddSingleton(TimeProvider.System);
        // Registered through a factory, so the state machine is created the first time it is
        // resolved rather than here.
        builder.Services.AddSingleton(_ => new AgentStateMachine(TimeProvider.System, 1L, 540));
        builder.Services.AddSingleton<TrueApiSessionVault>();
        builder.Services.AddSingleton(new ChzVerificationWorkerTelemetry(settings.VerificationWorkerEnabled, TimeProvider.System));
        // Built eagerly, so when pairing is enabled the stored pairing state is loaded from disk
        // during startup, before the host runs.
        builder.Services.AddSingleton(CreatePairingClient(settings));
        builder.Services.AddHostedService<DevicePairingPollWorker>();
        AddChzSignIn(builder, settings);
        AddChzVerification(builder, settings);
        AddWithdrawals(builder, settings);

        await using var app = builder.Build();
        if (migrated)
        {
            AgentStartupLog.ServerAddressMigrated(app.Logger, "migrated");
        }

        // Runs first so a refused request never reaches the error translator, the static files or
        // any route handler.
        app.UseMiddleware<LoopbackSecurityMiddleware>(security);
        // Turns an AgentStateException from any later middleware or handler into its status code
        // and a JSON body; if the response has already started, the filter fails and the exception
        // propagates unchanged.
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (AgentStateException error) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = error.StatusCode;
                await context.Response.WriteAsJsonAsync(new AgentErrorResponse(
                    ErrorSchema,
                    error.Code,
                    error.Retryable,
                    error.ProductionEnabled,
                    error.UpstreamRequestsSent,
                    false));
            }
        });
        // Must come before UseStaticFiles so a request for a directory is rewritten to its default
        // page before the static file lookup.
        app.UseDefaultFiles();
        app.UseStaticFiles();
        MapRoutes(app);
        MapChzSignIn(app);
        MapChzVerification(app);
        MapWithdrawals(app);
        MapWorkplace(app);

        await app.RunAsync();
        return 0;
    }

    // Each area registers its services and maps its routes in its own Program.*.cs part.
    static partial void AddChzSignIn(WebApplicationBuilder builder, AgentSettings settings);

    static partial void AddChzVerification(WebApplicationBuilder builder, AgentSettings settings);

    static partial void AddWithdrawals(WebApplicationBuilder builder, AgentSettings settings);

    static partial void MapChzSignIn(WebApplication app);

    static partial void MapChzVerification(WebApplication app);

    static partial void MapWithdrawals(WebApplication app);

    static partial void MapWorkplace(WebApplication app);

    // The key ring and state the print agent's PairedPrintIdentity reads.
    private static DevicePairingClient CreatePairingClient(AgentSettings settings)
    {
        // Keys and protected state live side by side under the agent settings directory, in "keys"
        // and "state".
        var root = Path.Combine(AgentSettings.Directory, "DevicePairing");
        // The fixed application name keeps this key ring isolated from other protectors, and on
        // Windows the keys themselves are encrypted with DPAPI.
        var keys = DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(root, "keys")), options =>
        {
            options.SetApplicationName("JalvaRa.Workstation.DevicePairing");
            if (OperatingSystem.IsWindows())
            {
                options.ProtectKeysWithDpapi();
            }
        });
        // The protector purpose is part of the key derivation, so state written under another
        // purpose cannot be unprotected and Load falls back to idle.
        return new DevicePairingClient(
            settings.DevicePairingEnabled,
            Path.Combine(root, "state"),
            keys.CreateProtector("device-pairing-state-v1"),
            CreateServerClient(settings));
    }

    /// <summary>
    /// No redirects, cookies or proxy; connecting may take 10 seconds and a whole request 30.
    /// Relative request paths resolve against the configured server base address.
    /// </summary>
    internal static HttpClient CreateServerClient(AgentSettings settings) =>
        new(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
        }, disposeHandler: true)
        {
            BaseAddress = settings.ServerBaseAddress,
            Timeout = TimeSpan.FromSeconds(30),
        };

    // The pairing client and the print launcher refuse with InvalidOperationException(code).
    private static async Task<T> Refusal<T>(Func<Task<T>> action, int statusCode)
    {
        // Translates only InvalidOperationException, using its message as the error code and the
        // given status code; all other exceptions pass through untouched.
        try
        {
            return await action();
        }
        catch (InvalidOperationException error)
        {
            throw new AgentStateException(error.Message, statusCode);
        }
    }

    private static void MapRoutes(WebApplication app)
    {
        app.MapPost("/v1/device-pairing/state", (DevicePairingClient pairing, CancellationToken ct) => pairing.StateAsync(ct));
        // The raw integer capabilities are cast without checking, so an out-of-range value reaches
        // StartAsync, which throws, and Refusal answers 400.
        app.MapPost("/v1/device-pairing/start", (PairingStartRequest request, DevicePairingClient pairing, CancellationToken ct) =>
            Refusal(() => pairing.StartAsync(Environment.MachineName, ct, (DeviceCapabilities)request.Capabilities), 400));
        app.MapPost("/v1/device-pairing/poll", (DevicePairingClient pairing, CancellationToken ct) =>
            DevicePairingPollWorker.PollAsync(pairing, ct));
        // A refusal from the launcher becomes a 409; on success the body is simply { opened = true
        // }.
        app.MapPost("/v1/device-pairing/configure-print", () => Refusal(() =>
        {
            PairedPrintConfigurationLauncher.Open();
            return Task.FromResult<object>(new { opened = true });
        }, 409));
        // Reads the state machine, the session vault and the worker telemetry as separate
        // snapshots, so the fields may come from slightly different moments.
        app.MapGet("/v1/health", (AgentSettings settings, AgentStateMachine state, TrueApiSessionVault vault,
            ChzVerificationWorkerTelemetry telemetry) =>
        {
            var session = vault.GetSnapshot();
            var worker = telemetry.GetSnapshot();
            // The upstream request total is the sum of the claim, True API and completion
            // counters, for example 2 + 5 + 2 = 9.
            return new AgentHealthResponse(
                "velrinix.workstation-agent.health.v1",
                AgentBuildInfo.VersionText,
                AgentBuildInfo.RuntimeMode,
                SignedWorkstationPolicyContract.RunFixedSelfTest(),
                OperatingSystem.IsWindows(),
                session.Present,
                state.GetSnapshot().ProductionEnabled,
                worker.ClaimRequestsSent + worker.TrueApiRequestsSent + worker.CompletionRequestsSent,
                worker.Enabled,
                worker.Phase,
                worker.CircuitOpen,
                worker.LastSafeCode,
                worker.LastTrueApiSafeCode,
                worker.LastUpdatedAtUtc,
                worker.ClaimRequestsSent,
                worker.LeasesReceived,
                worker.CompletionRequestsSent,
                false,
                AgentBuildInfo.Revision,
                settings.PlaceDirectoryEnabled,
                settings.DocumentSubmissionEnabled);
        });
        // These routes only bind the request and delegate, so the validation and refusal rules
        // live in AgentStateMachine.
        app.MapGet("/v1/state", (AgentStateMachine state) => state.GetSnapshot());
        app.MapPost("/v1/policy/apply", (ApplyPolicyRequest request, AgentStateMachine state) => state.ApplyPolicy(request));
        app.MapPost("/v1/tenant/select", (SelectTenantRequest request, AgentStateMachine state) => state.SelectTenant(request));
        app.MapPost("/v1/certificate/select", (SelectCertificateRequest request, AgentStateMachine state) => state.SelectCertificate(request));
        app.MapPost("/v1/session/start", (StartSessionRequest request, AgentStateMachine state) => state.StartSession(request));
        app.MapPost("/v1/session/end", (EndSessionRequest request, AgentStateMachine state) => state.EndSession(request));
        app.MapPost("/v1/chz/probes/mods-list", (ChzModsListProbeRequest request, AgentStateMachine state) => state.ValidateModsListProbe(request));
        app.MapPost("/v1/chz/probes/participants", (ChzParticipantsProbeRequest request, AgentStateMachine state) => state.ValidateParticipantsProbe(request));
        app.MapPost("/v1/chz/browser-auth/context", (BrowserAuthenticationContextRequest request, AgentStateMachine state) =>
            state.GetBrowserAuthenticationContext(request));
        app.MapPost("/v1/chz/browser-auth/organizations", (AgentStateMachine state) => state.GetBrowserOrganizations());
    }
}
