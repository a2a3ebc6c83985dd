/*
 * Fetches a signed workstation policy over HTTP POST and applies it to the agent state machine.
 * ExecuteAsync wakes on a PeriodicTimer and refreshes only when the phase is not "SessionActive"
 * and nextRefreshAtUtc has passed. RefreshForAuthenticationAsync refreshes on demand and keeps an
 * active session. Both go through RefreshGuardedAsync, whose semaphore lets one fetch run at a
 * time. FetchAndApplyAsync posts the request, reads a size-capped body, verifies it, applies it,
 * and returns the next refresh time; token and body bytes are zeroed afterwards.
 */
using System.Collections.Immutable;
using System.Net;
using System.Security.Cryptography;
using JalvaRa.Shared.Devices;
using JalvaRa.Workstation.Agent.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JalvaRa.Workstation.Agent.Services;

internal sealed record WorkstationPolicyBootstrapOptions
{
    internal static readonly Uri RequiredServerBaseAddress = VelrinixServerAddresses.Primary;
    internal bool Enabled { get; init; }
    /// <summary>
    /// When true, the identity and token come from the pairing client, and WorkstationId and
    /// DeviceTokenFilePath are neither validated nor used.
    /// </summary>
    internal bool UsePairedDevice { get; init; }
    internal Uri ServerBaseAddress { get; init; } = RequiredServerBaseAddress;
    internal string WorkstationId { get; init; } = string.Empty;
    internal string DeviceTokenFilePath { get; init; } = string.Empty;
    /// <summary>
    /// ValidateConfiguration accepts only 5 minutes to 1 hour, so the 10-minute default passes.
    /// </summary>
    internal TimeSpan RefreshInterval { get; init; } = TimeSpan.FromMinutes(10);
}

internal sealed partial class WorkstationPolicyBootstrapWorker(
    WorkstationPolicyBootstrapOptions options,
    AgentStateMachine stateMachine,
    TimeProvider timeProvider,
    ILogger<WorkstationPolicyBootstrapWorker> logger,
    DevicePairingClient? pairing = null
    ) : BackgroundService
{
    /// <summary>
    /// MaximumEnvelopeBytes caps the response body at 65,536 bytes.
    /// </summary>
    private const int MaximumTokenBytes = 512, MaximumEnvelopeBytes = 64 * 1024;
    /// <summary>
    /// Redirects are off, so the response URI check in FetchAndApplyAsync compares against the
    /// exact endpoint. The 30-second timeout surfaces as TaskCanceledException, which is mapped to
    /// the unavailable code.
    /// </summary>
    private readonly HttpClient httpClient = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        MaxConnectionsPerServer = 1
    }, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(30) };
    private Uri PolicyEndpoint =>
        new(options.ServerBaseAddress, "api/v1/chz-agent/policy");
    /// <summary>
    /// MinValue makes the first loop pass refresh at once, before the timer's first tick.
    /// </summary>
    private DateTimeOffset nextRefreshAtUtc = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim refreshGate = new(1, 1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A disabled worker ends immediately; a bad configuration throws out of ExecuteAsync and
        // stops the worker.
        if (!options.Enabled) return;
        ValidateConfiguration();
        using var timer = new PeriodicTimer(options.RefreshInterval, timeProvider);
        while (!stoppingToken.IsCancellationRequested)
        {
            var current = stateMachine.GetSnapshot();
            if (!string.Equals(current.Phase, "SessionActive", StringComparison.Ordinal) &&
                timeProvider.GetUtcNow() >= nextRefreshAtUtc)
            {
                // On failure nextRefreshAtUtc stays unchanged, so the refresh is retried on every
                // tick (every 10 minutes by default) until one succeeds.
                try { nextRefreshAtUtc = await RefreshGuardedAsync(preserveActiveSession: false, stoppingToken); }
                catch (PolicyBootstrapException ex) { LogPolicyRefreshFailed(logger, ex.Code); }
            }
            // False means the timer was disposed. Cancellation makes the wait throw instead of
            // returning.
            if (!await timer.WaitForNextTickAsync(stoppingToken)) break;
        }
    }

    private async Task<DateTimeOffset> FetchAndApplyAsync(
        bool preserveActiveSession, CancellationToken cancellationToken)
    {
        using PairedDeviceToken? identity = options.UsePairedDevice
            ? pairing?.ReadTransportIdentity() ?? throw new PolicyBootstrapException("DEVICE_NOT_PAIRED")
            : null;
        // The paired path takes its key from the identity. Otherwise the token comes from
        // ReadDeviceToken, and the workstation id and endpoint come from options.
        var deviceToken = identity?.PolicyKey() ?? ReadDeviceToken();
        var workstation = identity?.WorkstationId ?? options.WorkstationId;
        var endpoint = identity is null ? PolicyEndpoint : new Uri(
            options.ServerBaseAddress, "api/v1/devices/chz/policy");
        // Declared outside the try so the finally block can zero whatever was read.
        byte[]? responseBody = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoStore = true };
            // The token bytes are decoded as UTF-8 and sent as the bearer credential.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", System.Text.Encoding.UTF8.GetString(deviceToken));
            VelrinixServerRequestContract.Apply(request);
            request.Content = System.Net.Http.Json.JsonContent.Create(new
            {
                workstationId = workstation,
                agentVersion = AgentBuildInfo.VersionText
            });
            HttpResponseMessage response;
            // ResponseHeadersRead leaves the body unbuffered, so ReadBoundedAsync can enforce the
            // size cap while reading.
            try { response = await httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            { throw new PolicyBootstrapException("SIGNED_POLICY_SERVER_UNAVAILABLE"); }
            using (response)
            {
                // The request is rejected unless the status is exactly 200, the response belongs
                // to the exact endpoint, and the media type is application/json.
                if (response.StatusCode != HttpStatusCode.OK || response.RequestMessage?.RequestUri != endpoint ||
                    response.Content.Headers.ContentType?.MediaType != "application/json")
                    throw new PolicyBootstrapException("SIGNED_POLICY_SERVER_REJECTED");
                try { responseBody = await ReadBoundedAsync(
                    response.Content, MaximumEnvelopeBytes, cancellationToken); }
                catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
                { throw new PolicyBootstrapException("SIGNED_POLICY_SERVER_UNAVAILABLE"); }
                TrustedApplyPolicyRequest policy;
                try
                {
                    // Verification uses the same token bytes, the workstation id and the current
                    // time.
                    policy = SignedWorkstationPolicyContract.ParseAndVerify(
                        responseBody,
                        deviceToken,
                        workstation,
                        timeProvider.GetUtcNow());
                }
                catch (SignedPolicyException ex)
                {
                    // NEVER log the envelope, token, hash input, or expected/received secret.
                    throw new PolicyBootstrapException(ex.Code);
                }
                try
                {
                    stateMachine.ApplyTrustedPolicy(
                        policy, workstation, preserveActiveSession);
                }
                catch (AgentStateException ex)
                {
                    // State-machine errors keep their code so both callers see it.
                    throw new PolicyBootstrapException(ex.Code);
                }
                // The refresh is scheduled five minutes before expiry, e.g. a policy expiring at
                // 12:00 yields 11:55. The loop then refreshes on the first tick at or after that
                // time.
                return policy.ExpiresAtUtc.Subtract(TimeSpan.FromMinutes(5));
            }
        }
        finally
        {
            // The token array is zeroed on every path, including failures.
            CryptographicOperations.ZeroMemory(deviceToken);
            if (responseBody is not null) CryptographicOperations.ZeroMemory(responseBody);
        }
    }

    private void ValidateConfiguration()
    {
        // Paired mode checks only the pairing client, the address and the interval range.
        if (options.UsePairedDevice)
        {
            if (pairing is null ||
                !VelrinixServerAddresses.IsAllowed(options.ServerBaseAddress) ||
                options.RefreshInterval < TimeSpan.FromMinutes(5) ||
                options.RefreshInterval > TimeSpan.FromHours(1))
                throw new InvalidOperationException("Paired policy configuration invalid.");
            return;
        }
        if (!VelrinixServerAddresses.IsAllowed(options.ServerBaseAddress) ||
            options.RefreshInterval < TimeSpan.FromMinutes(5) ||
            options.RefreshInterval > TimeSpan.FromHours(1) ||
            options.WorkstationId is not { Length: >= 3 and <= 128 } ||
            options.WorkstationId.Any(static character => character is not (
                >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-')) ||
            string.IsNullOrWhiteSpace(options.DeviceTokenFilePath) ||
            !Path.IsPathFullyQualified(options.DeviceTokenFilePath) ||
            options.DeviceTokenFilePath.Any(static character => character is '\n' or '\r'))
            throw new InvalidOperationException(
                "Workstation policy bootstrap configuration is invalid.");
    }
    /// <summary>
    /// On-demand refresh for authentication. Any bootstrap failure is rethrown as
    /// AgentStateException with the same code and status 503.
    /// </summary>
    internal async Task RefreshForAuthenticationAsync(CancellationToken cancellationToken)
    {
        if (!options.Enabled) return;
        ValidateConfiguration();
        // preserveActiveSession is true here, unlike the periodic loop, so applying a policy does
        // not end the current session.
        try { nextRefreshAtUtc = await RefreshGuardedAsync(preserveActiveSession: true, cancellationToken); }
        catch (PolicyBootstrapException ex) { throw new AgentStateException(ex.Code, 503, false, false, 0); }
    }

    private async Task<DateTimeOffset> RefreshGuardedAsync(
        bool preserveActiveSession, CancellationToken cancellationToken)
    {
        // A zero timeout returns false at once if another refresh holds the gate, so the caller
        // fails with a busy code instead of waiting.
        if (!await refreshGate.WaitAsync(0, cancellationToken))
            throw new PolicyBootstrapException("SIGNED_POLICY_REFRESH_BUSY");
        try
        {
            return await FetchAndApplyAsync(preserveActiveSession, cancellationToken);
        }
        finally
        {
            // Reached only after the gate was acquired, because the busy throw happens before the
            // try.
            refreshGate.Release();
        }
    }

    /// <summary>
    /// Copies the stream in 4096-byte chunks and throws as soon as the running total would exceed
    /// the cap. With a cap of 65,536, a body of exactly 65,536 bytes is returned and 65,537 bytes
    /// throws.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        HttpContent content, int maximumBytes, CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = System.Buffers.ArrayPool<byte>.Shared.Rent(4096);
        try
        {
            while (true)
            {
                var read = await stream.ReadAsync(chunk, cancellationToken);
                // Zero bytes read marks the end of the stream, so the collected bytes are returned
                // as a new array.
                if (read == 0) return buffer.ToArray();
                if (buffer.Length + read > maximumBytes)
                    throw new PolicyBootstrapException("SIGNED_POLICY_RESPONSE_TOO_LARGE");
                buffer.Write(chunk, 0, read);
            }
        }
        finally
        {
            // The pooled array is shared with other code, so its contents are cleared before it is
            // returned.
            CryptographicOperations.ZeroMemory(chunk);
            System.Buffers.ArrayPool<byte>.Shared.Return(chunk);
        }
    }

    public override void Dispose()
    {
        // Also disposes the handler, because it was created with disposeHandler set to true.
        httpClient.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Only the code is logged, never token or envelope data.
    /// </summary>
    [LoggerMessage(EventId = 7001, Level = LogLevel.Warning,
        Message = "Workstation policy refresh failed with code {Code}.")]
    private static partial void LogPolicyRefreshFailed(ILogger logger, string code);
}

/// <summary>
/// Carries a short failure code. The message text is the same for every failure, and callers read
/// Code instead.
/// </summary>
internal sealed class PolicyBootstrapException(string code) : Exception(
    "Workstation policy bootstrap failed.")
{
    internal string Code { get; } = code;
}
