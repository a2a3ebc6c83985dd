/*
 * Builds and checks withdrawal session receipts as an envelope of a 32-byte HMAC-SHA256 followed
 * by the receipt's JSON payload. The MAC covers a fixed domain prefix plus the payload and is
 * keyed with a per-device key of 32 to 512 bytes. Decode first checks sizes and the MAC in
 * constant time. It then requires exactly the eleven expected property names, each present once,
 * deserializes the payload and applies the same field and time rules as Encode.
 * ProtectedPairedDeviceReader separately loads the newest data-protected pairing state file from a
 * directory and turns it into a PairedDeviceToken.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.DataProtection;
using System.Runtime.Versioning;

namespace JalvaRa.Shared.Devices;

internal sealed record WithdrawalSessionReceipt(
    Guid Nonce,
    Guid DeviceId,
    Guid TenantId,
    Guid OwnerId,
    Guid EmployeeId,
    Guid DocumentId,
    long Revision,
    Guid SessionId,
    string CertificateSha256,
    DateTimeOffset CheckedAtUtc,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Returns fixed text, so logging or interpolating a receipt shows none of its identifiers or
    /// times.
    /// </summary>
    public override string ToString() => "WithdrawalSessionReceipt[protected binding; no legal powers]";
}

internal static class WithdrawalSessionReceiptCodec
{
    internal static readonly TimeSpan MaximumClockSkew = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Web defaults give camelCase names that match Fields; unknown members are rejected, and depth
    /// 2 allows only the flat object.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 2
    };

    /// <summary>
    /// The trailing NUL ends the label, and the label is prepended before hashing, so a MAC made
    /// with the same key over another kind of message does not verify here.
    /// </summary>
    private static readonly byte[] Domain = Encoding.ASCII.GetBytes("velrinix.withdrawal.session-receipt.v1\0");

    private static readonly string[] Fields = [
        "nonce","deviceId","tenantId","ownerId","employeeId",
        "documentId","revision","sessionId","certificateSha256",
        "checkedAtUtc","expiresAtUtc"
    ];

    /// <summary>
    /// Validating against now plus 5 seconds accepts a CheckedAtUtc up to 5 s ahead of the server
    /// clock. It also rejects receipts that expire within those 5 s: with now 12:00:00, a check at
    /// 12:00:03 passes, but an expiry at 12:00:04 fails.
    /// </summary>
    internal static WithdrawalSessionReceipt DecodeForServer(
        ReadOnlySpan<byte> envelope,
        ReadOnlySpan<byte> deviceKey,
        DateTimeOffset now) =>
        Decode(envelope, deviceKey, now.Add(MaximumClockSkew));

    internal static byte[] Encode(
        WithdrawalSessionReceipt receipt,
        ReadOnlySpan<byte> deviceKey,
        DateTimeOffset now)
    {
        Validate(receipt, now);
        if (deviceKey.Length is < 32 or > 512) throw Invalid();
        var payload = JsonSerializer.SerializeToUtf8Bytes(receipt, Json);
        try
        {
            var mac = Mac(payload, deviceKey);
            try
            {
                // Layout: bytes 0 to 31 hold the MAC, and the serialized payload follows.
                var envelope = new byte[mac.Length + payload.Length];
                mac.CopyTo(envelope, 0);
                payload.CopyTo(envelope, mac.Length);
                return envelope;
            }
            finally { CryptographicOperations.ZeroMemory(mac); }
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    internal static WithdrawalSessionReceipt Decode(
        ReadOnlySpan<byte> envelope,
        ReadOnlySpan<byte> deviceKey,
        DateTimeOffset now)
    {
        // The 64-byte minimum covers the 32-byte MAC plus at least 32 bytes of payload.
        if (envelope.Length is < 64 or > 2048 || deviceKey.Length is < 32 or > 512) throw Invalid();
        var payload = envelope[32..];
        var expected = Mac(payload, deviceKey);
        try
        {
            // The MAC is verified before any JSON parsing, so unauthenticated bytes never reach
            // the parser.
            if (!CryptographicOperations.FixedTimeEquals(expected, envelope[..32])) throw Invalid();
        }
        finally { CryptographicOperations.ZeroMemory(expected); }

        try
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            var reader = new Utf8JsonReader(payload, new JsonReaderOptions { MaxDepth = 2 });
            // Scans every property name and rejects repeats, so a payload cannot carry two values
            // for one field.
            while (reader.Read())
                if (reader.TokenType == JsonTokenType.PropertyName && !names.Add(reader.GetString()!))
                    throw Invalid();
            // Names must match ordinally, so "Nonce" fails here even though the Web-default
            // deserializer matches names case-insensitively.
            if (!names.SetEquals(Fields)) throw Invalid();
            var receipt = JsonSerializer.Deserialize<WithdrawalSessionReceipt>(payload, Json) ?? throw Invalid();
            Validate(receipt, now);
            return receipt;
        }
        catch (JsonException) { throw Invalid(); }
    }

    private static byte[] Mac(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> key)
    {
        var message = new byte[Domain.Length + payload.Length];
        Domain.CopyTo(message, 0);
        payload.CopyTo(message.AsSpan(Domain.Length));
        try { return HMACSHA256.HashData(key, message); }
        finally { CryptographicOperations.ZeroMemory(message); }
    }

    private static void Validate(WithdrawalSessionReceipt receipt, DateTimeOffset now)
    {
        // Requires all seven Guids to be non-empty, Revision of at least 1 and a 64-character hex
        // certificate hash. The time rule is CheckedAtUtc ≤ now < ExpiresAtUtc with a lifetime of
        // at most 2 minutes: checked 10:00:00 and expiring 10:02:00 passes, while 10:02:01 fails.
        if (new[] { receipt.Nonce, receipt.DeviceId, receipt.TenantId, receipt.OwnerId, receipt.EmployeeId, receipt.DocumentId, receipt.SessionId }.Any(id => id == Guid.Empty) ||
            receipt.Revision < 1 ||
            receipt.CertificateSha256 is not { Length: 64 } || !receipt.CertificateSha256.All(char.IsAsciiHexDigit) ||
            receipt.CheckedAtUtc > now || receipt.ExpiresAtUtc <= now ||
            receipt.ExpiresAtUtc <= receipt.CheckedAtUtc || receipt.ExpiresAtUtc - receipt.CheckedAtUtc > TimeSpan.FromMinutes(2))
            throw Invalid();
    }

    private static InvalidOperationException Invalid() => new("WITHDRAWAL_SESSION_RECEIPT_INVALID");
}

/// <summary>
/// Reads the pairing state for a device. It rejects relative paths and any reparse point in the
/// directory or its ancestors, and picks the state-*.bin file whose name sorts last ordinally.
/// After checking sizes, it unprotects the file with the given protector and requires state
/// "connected" before returning the request id, organization id and credential. The three byte
/// buffers are zeroed on every exit path.
/// </summary>
internal static class ProtectedPairedDeviceReader
{
    internal static PairedDeviceToken Read(string directory, IDataProtector protector)
    {
        if (!Path.IsPathFullyQualified(directory)) throw new InvalidOperationException("PAIRED_STORAGE_REJECTED");
        for (var ancestor = new DirectoryInfo(directory); ancestor is not null; ancestor = ancestor.Parent)
            if (ancestor.Exists && (ancestor.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("PAIRED_STORAGE_REJECTED");
        var candidate = new DirectoryInfo(directory)
            .EnumerateFiles("state-*.bin")
            .OrderByDescending(item => item.Name, StringComparer.Ordinal)
            .FirstOrDefault();
        if (candidate is null || candidate.Length is <= 0 or > 16384 ||
            (candidate.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("DEVICE_NOT_PAIRED");
        using var stream = new FileStream(candidate.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is <= 0 or > 16384) throw new InvalidOperationException("PAIRED_STORAGE_REJECTED");
        var protectedPayload = new byte[checked((int)stream.Length)];
        stream.ReadExactly(protectedPayload);
        byte[]? clearPayload = null;
        byte[]? credential = null;
        try
        {
            clearPayload = protector.Unprotect(protectedPayload);
            using var document = JsonDocument.Parse(clearPayload);
            var root = document.RootElement;
            if (root.GetProperty("state").GetString() != "connected")
                throw new InvalidOperationException("DEVICE_NOT_PAIRED");
            var requestId = root.GetProperty("requestId").GetGuid();
            var organizationId = root.GetProperty("organizationId").GetGuid();
            credential = root.GetProperty("credential").GetBytesFromBase64();
            return new PairedDeviceToken(requestId, organizationId, credential);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedPayload);
            if (clearPayload is not null) CryptographicOperations.ZeroMemory(clearPayload);
            if (credential is not null) CryptographicOperations.ZeroMemory(credential);
        }
    }
}
