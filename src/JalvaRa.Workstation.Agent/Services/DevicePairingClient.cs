/*
 * Runs the device pairing handshake with the server and keeps its outcome as protected files on
 * disk. A pairing moves from idle to pending in StartAsync, then to connected or back to idle in
 * PollPendingAsync, and StateAsync may reset a connected pairing to idle when the server no longer
 * reports it. All public state changes take the one-slot gate, and every accepted change is
 * written through Save before the in-memory state is updated. A pending pairing whose expiry has
 * passed reads as idle, and ReadTransportIdentity hands out the stored credential only while the
 * state is connected.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using JalvaRa.Shared.Devices;
using Microsoft.AspNetCore.DataProtection;

namespace JalvaRa.Workstation.Agent.Services;

/// <summary>
/// Bit flags: 1, 2 and both combined as 3 are the only accepted combinations.
/// </summary>
[Flags]
internal enum DeviceCapabilities
{
    InventoryPrint = 1,
    DefectSignature = 2
}

// Pairs this workstation with the VELRINIX server and keeps the paired identity as protected
// state-*.bin files (newest name wins), the format ProtectedPairedDeviceReader reads.
internal sealed class DevicePairingClient : IDisposable
{
    private const DeviceCapabilities AllCapabilities =
        DeviceCapabilities.InventoryPrint | DeviceCapabilities.DefectSignature;
    private static readonly PairingView Disabled = new("disabled", null, default);

    private readonly bool enabled;
    private readonly string directory;
    private readonly IDataProtector protector;
    private readonly HttpClient server;
    /// <summary>
    /// Serialises server round trips and saves, so two callers cannot start or poll at the same
    /// time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private Stored state = Stored.Idle;
    /// <summary>
    /// Monotonic millisecond time, from Environment.TickCount64, before which the next pending poll
    /// is skipped.
    /// </summary>
    private long nextPollAt;
    /// <summary>
    /// Tick stamp of the newest state file, used to keep each new file name larger than the last.
    /// </summary>
    private long lastStateTicks;

    internal DevicePairingClient(bool enabled, string directory, IDataProtector protector, HttpClient server)
    {
        this.enabled = enabled;
        this.directory = directory;
        this.protector = protector;
        this.server = server;
        // When disabled, the directory is not created, nothing is loaded, and the state stays
        // idle.
        if (!enabled) return;
        Directory.CreateDirectory(directory);
        state = Load();
    }

    internal TimeSpan PollSpacing { get; init; } = TimeSpan.FromSeconds(5);

    internal sealed record PairingView(string State, string? Code, DeviceCapabilities Capabilities);

    internal async Task<PairingView> StateAsync(CancellationToken cancellationToken = default)
    {
        if (!enabled) return Disabled;
        await gate.WaitAsync(cancellationToken);
        try
        {
            Stored current = Current();
            if (current.State == "connected")
            {
                try
                {
                    // The server's answer decides the new state: "connected" refreshes the
                    // organisation and capabilities, and any other state saves idle, which drops
                    // the pairing.
                    Save(await PostAsync("api/v1/devices/status",
                        new { requestId = current.RequestId, credential = current.Credential },
                        root => root.GetProperty("state").GetString() == "connected"
                            ? current with
                            {
                                OrganizationId = root.GetProperty("organizationId").GetGuid(),
                                Capabilities = (DeviceCapabilities)root.GetProperty("capabilities").GetInt32()
                            }
                            : Stored.Idle,
                        cancellationToken));
                }
                catch (AgentStateException)
                {
                    // The server is out of reach: the stored pairing still stands.
                }
            }
            return View(Current());
        }
        finally { gate.Release(); }
    }

    internal async Task<PairingView> StartAsync(string deviceName,
        CancellationToken cancellationToken = default, DeviceCapabilities capabilities = AllCapabilities)
    {
        // Rejects, for example, 0 or 4 while accepting 3; the check runs before the enabled check,
        // so bad values throw even when pairing is disabled.
        if (capabilities is < DeviceCapabilities.InventoryPrint or > AllCapabilities)
            throw new InvalidOperationException("DEVICE_PAIRING_CAPABILITIES_INVALID");
        if (!enabled) return Disabled;
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A pending or connected pairing is returned unchanged rather than replaced.
            if (Current().State != "idle") return View(Current());
            // The credential and proof never leave the device in clear; the server receives only
            // their SHA-256 hashes, and the proof is sent in clear later, when polling.
            byte[] credential = RandomNumberGenerator.GetBytes(32);
            byte[] proof = RandomNumberGenerator.GetBytes(32);
            Save(await PostAsync("api/v1/devices/pairing/start", new
                {
                    deviceName,
                    capabilities = (int)capabilities,
                    credentialHash = Convert.ToBase64String(SHA256.HashData(credential)),
                    proofHash = Convert.ToBase64String(SHA256.HashData(proof))
                },
                root => new Stored("pending", root.GetProperty("requestId").GetGuid(), Guid.Empty,
                    credential, proof, root.GetProperty("code").GetString(),
                    root.GetProperty("expiresAt").GetDateTimeOffset(), capabilities),
                cancellationToken));
            // Resetting the throttle lets the first poll after a start go out immediately.
            nextPollAt = 0;
            return View(Current());
        }
        finally { gate.Release(); }
    }

    internal async Task<PairingView> PollAsync(CancellationToken cancellationToken = default)
    {
        if (!enabled) return Disabled;
        await gate.WaitAsync(cancellationToken);
        try
        {
            await PollPendingAsync(cancellationToken);
            return View(Current());
        }
        finally { gate.Release(); }
    }

    // For the background loop: true only when this very poll connected the device.
    internal async Task<bool> PollIfPendingAsync(CancellationToken cancellationToken = default)
    {
        if (!enabled) return false;
        await gate.WaitAsync(cancellationToken);
        try { return await PollPendingAsync(cancellationToken); }
        finally { gate.Release(); }
    }

    internal PairedDeviceToken ReadTransportIdentity()
    {
        Stored current = state;
        if (!enabled || current.State != "connected")
            throw new PolicyBootstrapException("DEVICE_NOT_PAIRED");
        return new PairedDeviceToken(current.RequestId, current.OrganizationId, current.Credential);
    }

    private async Task<bool> PollPendingAsync(CancellationToken cancellationToken)
    {
        Stored current = Current();
        // With a 5 second spacing, a poll made at tick 10,000 blocks further polls until tick
        // 15,000.
        if (current.State != "pending" || Environment.TickCount64 < nextPollAt) return false;
        nextPollAt = Environment.TickCount64 + (long)PollSpacing.TotalMilliseconds;
        Stored? next = await PostAsync("api/v1/devices/pairing/poll",
            new { requestId = current.RequestId, proof = current.Proof },
            root => root.GetProperty("state").GetString() switch
            {
                "pending" => null,
                "connected" => current with
                {
                    State = "connected",
                    RequestId = root.GetProperty("requestId").GetGuid(),
                    OrganizationId = root.GetProperty("organizationId").GetGuid(),
                    Proof = null,
                    Code = null,
                    ExpiresAt = null,
                    Capabilities = (DeviceCapabilities)root.GetProperty("capabilities").GetInt32()
                },
                _ => Stored.Idle
            },
            cancellationToken);
        // A "pending" answer saves nothing; "connected" saves the new identity with the code and
        // proof cleared, and any other state saves idle.
        if (next is null) return false;
        Save(next);
        return next.State == "connected";
    }

    private async Task<T> PostAsync<T>(string path, object body, Func<JsonElement, T> read,
        CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        VelrinixServerRequestContract.Apply(request);
        try
        {
            using HttpResponseMessage response = await server.SendAsync(request, cancellationToken);
            // A non-200 status throws its own AgentStateException, which neither catch below
            // matches, so it propagates as a 502.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new AgentStateException("DEVICE_PAIRING_SERVER_REJECTED", 502);
            using JsonDocument document = await JsonDocument.ParseAsync(
                await response.Content.ReadAsStreamAsync(cancellationToken), default, cancellationToken);
            return read(document.RootElement);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested &&
            exception is HttpRequestException or TaskCanceledException)
        {
            throw new AgentStateException("DEVICE_PAIRING_SERVER_UNAVAILABLE", 503, true);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or
            FormatException or InvalidOperationException)
        {
            throw new AgentStateException("DEVICE_PAIRING_SERVER_REJECTED", 502);
        }
    }

    /// <summary>
    /// An expired pending pairing is only reported as idle; nothing is saved until a later change
    /// writes a new state.
    /// </summary>
    private Stored Current() =>
        state is { State: "pending", ExpiresAt: { } expires } && expires <= DateTimeOffset.UtcNow
            ? Stored.Idle
            : state;

    private static PairingView View(Stored current) =>
        new(current.State, current.Code, current.Capabilities);

    private Stored Load()
    {
        // The names carry 19-digit zero-padded ticks, so descending ordinal order is newest first.
        FileInfo? latest = new DirectoryInfo(directory).EnumerateFiles("state-*.bin")
            .OrderByDescending(file => file.Name, StringComparer.Ordinal)
            .FirstOrDefault();
        if (latest is null) return Stored.Idle;
        // Strips the 6-character "state-" prefix and the 4-character ".bin" suffix to recover the
        // ticks; if parsing fails, lastStateTicks becomes 0.
        long.TryParse(latest.Name.AsSpan(6, latest.Name.Length - 10), out lastStateTicks);
        try
        {
            byte[] clear = protector.Unprotect(File.ReadAllBytes(latest.FullName));
            try { return JsonSerializer.Deserialize<Stored>(clear, JsonSerializerOptions.Web) ?? Stored.Idle; }
            finally { CryptographicOperations.ZeroMemory(clear); }
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            // Unreadable with this key ring: pairing again writes a newer state.
            return Stored.Idle;
        }
    }

    private void Save(Stored next)
    {
        byte[] clear = JsonSerializer.SerializeToUtf8Bytes(next, JsonSerializerOptions.Web);
        try
        {
            // Names always increase: if the last file used 100 and the clock reads 90, the new
            // file uses 101.
            lastStateTicks = Math.Max(DateTime.UtcNow.Ticks, lastStateTicks + 1);
            string temporary = Path.Combine(directory, "writing-" + Guid.NewGuid().ToString("N") + ".tmp");
            // Writing a temporary file first and then moving it means a reader never sees a partly
            // written state file; if either step throws, the in-memory state stays as it was.
            File.WriteAllBytes(temporary, protector.Protect(clear));
            File.Move(temporary, Path.Combine(directory, $"state-{lastStateTicks:D19}.bin"));
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
        state = next;
    }

    public void Dispose()
    {
        // The client owns and disposes the HttpClient it was given.
        server.Dispose();
        gate.Dispose();
    }

    private sealed record Stored(string State, Guid RequestId, Guid OrganizationId, byte[]? Credential,
        byte[]? Proof, string? Code, DateTimeOffset? ExpiresAt, DeviceCapabilities Capabilities)
    {
        /// <summary>
        /// The shared idle value has no identity, credential or capabilities.
        /// </summary>
        internal static readonly Stored Idle = new("idle", Guid.Empty, Guid.Empty, null, null, null, null, default);
    }
}
