/*
 * Holds a paired device's identity and 32-byte secret. It encodes them as a fixed 128-character
 * token and parses text back only when it matches that encoding exactly. The secret lives in one
 * array that Dispose zeroes; after that, Encode, CopyCredential and PolicyKey throw. A separate
 * record validates a reported status snapshot.
 */
using System.Security.Cryptography;
using System.Text;

namespace JalvaRa.Shared.Devices;

public sealed record PairedChzStatus(Guid? LegalEntityId, bool SessionActive, DateTimeOffset? SessionExpiresAtUtc,
    string WorkerPhase, bool CircuitOpen, string WorkerLastSafeCode)
{
    /// <summary>
    /// With now at 12:00Z, a session expiring 20:00Z passes, 23:30Z fails the eleven-hour cap, and
    /// 20:00Z written with a +03:00 offset fails the UTC check. A null LegalEntityId passes only
    /// with no session and no expiry. A null WorkerPhase or WorkerLastSafeCode fails.
    /// </summary>
    public bool IsValid(DateTimeOffset now)
        => LegalEntityId != Guid.Empty
           && (!SessionActive || (LegalEntityId is not null && SessionExpiresAtUtc > now))
           && (SessionExpiresAtUtc is not { } expires
               || (LegalEntityId is not null && expires.Offset == TimeSpan.Zero
                   && expires <= now.AddHours(11)))
           && WorkerPhase is { Length: >= 2 and <= 64 }
               && WorkerPhase.All(static c => c is >= 'a' and <= 'z' or '_')
               && WorkerLastSafeCode is { Length: >= 3 and <= 128 }
                   && WorkerLastSafeCode.All(static c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_');
}

internal sealed class PairedDeviceToken : IDisposable
{
    private readonly byte[] credential;
    private bool disposed;
    internal Guid DeviceId { get; }
    internal Guid OrganizationId { get; }
    internal string WorkstationId => $"paired-{DeviceId:N}";

    internal PairedDeviceToken(Guid device, Guid organization, ReadOnlySpan<byte> secret)
    {
        if (device == Guid.Empty || organization == Guid.Empty || secret.Length != 32) throw new ArgumentException("Device identity invalid.");
        DeviceId = device; OrganizationId = organization; credential = secret.ToArray();
    }

    internal string Encode()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // The 10-character prefix, two 36-character GUIDs, two colons and the 44-character Base64
        // of 32 bytes total 128. That is the buffer size and the exact length TryParse requires.
        return string.Create(null, stackalloc char[128],
            $"paired-v1:{DeviceId:D}:{OrganizationId:D}:{Convert.ToBase64String(credential)}");
    }
    internal byte[] CopyCredential() { ObjectDisposedException.ThrowIf(disposed, this); return credential.ToArray(); }
    internal byte[] PolicyKey()
    {
        return Encoding.ASCII.GetBytes(Encode());
    }

    internal static bool TryParse(string? value, out PairedDeviceToken? result)
    {
        result = null;
        if (value is not { Length: 128 } || !value.StartsWith("paired-v1:", StringComparison.Ordinal)) return false;
        var p = value.Split(':'); Span<byte> secret = stackalloc byte[32];
        try
        {
        if (p.Length != 4 || !Guid.TryParseExact(p[1], "D", out var d) || d == Guid.Empty
            || !Guid.TryParseExact(p[2], "D", out var o) || o == Guid.Empty || p[3].Length != 44
            || !Convert.TryFromBase64String(p[3], secret, out var written) || written != 32
            || Convert.ToBase64String(secret) != p[3])
        {
            return false;
        }
        result = new PairedDeviceToken(d, o, secret);
        // Re-encoding rejects text that parses but is not canonical, such as uppercase GUID hex.
        // The token is disposed so that its copy of the secret is zeroed; the finally block wipes
        // the stack copy on every path.
        if (result.Encode() != value) { result.Dispose(); result = null; return false; }
        return true;
        }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    public void Dispose()
    {
        disposed = true;
        CryptographicOperations.ZeroMemory(credential);
    }
    public override string ToString() => "[PAIRED DEVICE TOKEN REDACTED]";
}
