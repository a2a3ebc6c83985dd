/*
 * Checks a small JSON lease body against a strict schema and turns it into a ChzVerificationLease
 * that owns the decoded marking-code bytes. Parse streams the body through Utf8JsonReader and
 * stores each known property in a nullable local through the Read* helpers. It then tests every
 * rule in one condition before it builds the lease. Two shapes pass: the base schema with an
 * all-digit externalOrderId, and, when allowOzon is true, the Ozon schema, whose five extra fields
 * go into an OzonChzUnit. The marking code is zeroed on every path where Parse throws after
 * decoding it; after success, the caller disposes the lease to wipe it.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalvaRa.Workstation.Agent.Services;

internal static class ChzVerificationLeaseContract
{
    /// <summary>
    /// Upper bound on the raw body in bytes, checked before any parsing; an empty body gets the
    /// same size error code.
    /// </summary>
    internal const int MaximumResponseBytes = 4096;

    /// <summary>
    /// Returns a lease only for a single JSON object holding exactly the properties of one accepted
    /// schema, with workstationId equal to expectedWorkstationId. The caller owns the result and
    /// must dispose it.
    /// </summary>
    internal static ChzVerificationLease Parse(
        ReadOnlySpan<byte> body,
        string expectedWorkstationId,
        DateTimeOffset nowUtc,
        bool allowOzon = false)
    {
        if (body.IsEmpty || body.Length > MaximumResponseBytes)
            throw new ChzVerificationWorkerException("CHZ_AGENT_LEASE_SIZE_INVALID");
        // Comments and trailing commas are rejected. Every accepted value is a scalar, so the type
        // checks below fail on nested values whatever the depth.
        var reader = new Utf8JsonReader(body, new JsonReaderOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 4
        });
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            throw Invalid();
        // Nullable locals tell an absent property from a present one, so the final check can both
        // require one schema's fields and forbid the other's.
        Guid? verificationId = null, leaseToken = null, legalEntityId = null,
            scopeId = null, marketplaceAccountId = null;
        string schema = null;
        string externalOrderId = null, workstationId = null, gtin = null;
        string postingNumber = null, explicitSku = null;
        int? explicitOrdinal = null;
        long? revision = null;
        DateTimeOffset? expiresAt = null;
        byte[] markingCode = null;
        // These become true only when the property holds the literal false; any other value leaves
        // them false and fails the final check.
        bool notExposedToBrowser = false, notPersistedByServer = false;
        bool ozon = false, schemaAccepted = false;
        // seen rejects a repeated name, compared after JSON unescaping, and count stops past 16
        // names. With the exact 11 or 16 required later, every field of the chosen schema must
        // appear exactly once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int count = 0;
        // The finally block wipes a decoded marking code on any exception thrown after it is read,
        // including exceptions from the reader.
        try
        {
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                if (reader.TokenType != JsonTokenType.PropertyName ||
                    ++count > 16 ||
                    !seen.Add(reader.GetString()))
                    throw Invalid();
                if (reader.ValueTextEquals("schema"u8))
                {
                    schema = ReadBoundedString(ref reader, 64);
                    // ozon is set from the string even when allowOzon is false; then
                    // schemaAccepted stays false and the final check rejects the body.
                    ozon = schema == "jalvara.ozon-chz-agent-lease.v1";
                    schemaAccepted = schema == "jalvara.chz-agent-lease.v1" ||
                        (allowOzon && ozon);
                }
                else if (reader.ValueTextEquals("scopeId"u8))
                {
                    scopeId = ReadGuid(ref reader);
                }
                else if (reader.ValueTextEquals("marketplaceAccountId"u8))
                {
                    marketplaceAccountId = ReadGuid(ref reader);
                }
                else if (reader.ValueTextEquals("postingNumber"u8))
                {
                    postingNumber = ReadBoundedString(ref reader, 128);
                }
                else if (reader.ValueTextEquals("sku"u8))
                {
                    explicitSku = ReadBoundedString(ref reader, 19);
                }
                else if (reader.ValueTextEquals("unitOrdinal"u8))
                {
                    // Must be a JSON number that fits in int; a quoted "2" is a String token and
                    // is rejected.
                    if (!reader.Read() ||
                        reader.TokenType != JsonTokenType.Number ||
                        !reader.TryGetInt32(out var value))
                        throw Invalid();
                    explicitOrdinal = value;
                }
                else if (reader.ValueTextEquals("assignmentRevision"u8))
                {
                    if (!reader.Read() ||
                        reader.TokenType != JsonTokenType.Number ||
                        !reader.TryGetInt64(out var value))
                        throw Invalid();
                    revision = value;
                }
                else if (reader.ValueTextEquals("verificationId"u8))
                    verificationId = ReadGuid(ref reader);
                else if (reader.ValueTextEquals("leaseToken"u8))
                    leaseToken = ReadGuid(ref reader);
                else if (reader.ValueTextEquals("workstationId"u8))
                    workstationId = ReadBoundedString(ref reader, 128);
                else if (reader.ValueTextEquals("leaseExpiresAtUtc"u8))
                    expiresAt = ReadDateTimeOffset(ref reader);
                else if (reader.ValueTextEquals("legalEntityId"u8))
                    legalEntityId = ReadGuid(ref reader);
                else if (reader.ValueTextEquals("externalOrderId"u8))
                    externalOrderId = ReadBoundedString(ref reader, 64);
                else if (reader.ValueTextEquals("gtin"u8))
                    gtin = ReadBoundedString(ref reader, 14);
                else if (reader.ValueTextEquals("markingCodeBase64"u8))
                {
                    // A second occurrence, a non-string, invalid base64 or a decoded length
                    // outside 20 to 512 bytes all reject, and any decoded bytes are wiped before
                    // throwing.
                    if (markingCode is not null ||
                        !reader.Read() ||
                        reader.TokenType != JsonTokenType.String ||
                        !reader.TryGetBytesFromBase64(out markingCode) ||
                        markingCode is null ||
                        markingCode.Length < 20 ||
                        markingCode.Length > 512)
                    {
                        if (markingCode is not null)
                            CryptographicOperations.ZeroMemory(markingCode);
                        throw Invalid();
                    }
                }
                else if (reader.ValueTextEquals("markingCodeExposedToBrowser"u8))
                    notExposedToBrowser = ReadFalse(ref reader);
                else if (reader.ValueTextEquals("markingCodePersistedByServer"u8))
                    notPersistedByServer = ReadFalse(ref reader);
                else
                    throw Invalid();
            }
            // The reader must rest on the closing brace with nothing after it. Expiry lies in
            // (nowUtc, nowUtc + 5 min]: with nowUtc 12:00, 12:02 passes while 12:00 and 13:00
            // fail. Ozon needs non-empty GUIDs, a posting number of digits and '-' with at least
            // one digit, an all-digit sku not starting with '0', ordinal 1 to 1000 and revision of
            // at least 1. The code must start with '0','1' and the 14 ASCII bytes of gtin.
            if (reader.TokenType != JsonTokenType.EndObject ||
                reader.Read() ||
                count != (ozon ? 16 : 11) ||
                !schemaAccepted ||
                verificationId is null || verificationId == Guid.Empty ||
                leaseToken is null || leaseToken == Guid.Empty ||
                legalEntityId is null || legalEntityId == Guid.Empty ||
                !notExposedToBrowser ||
                !notPersistedByServer ||
                !string.Equals(workstationId, expectedWorkstationId, StringComparison.Ordinal) ||
                expiresAt is null ||
                expiresAt <= nowUtc ||
                expiresAt > nowUtc.AddMinutes(5) ||
                (!ozon &&
                    (!(externalOrderId?.All(char.IsAsciiDigit) ?? false) ||
                        scopeId is not null ||
                        marketplaceAccountId is not null ||
                        postingNumber is not null ||
                        explicitSku is not null ||
                        explicitOrdinal is not null ||
                        revision is not null)) ||
                (ozon &&
                    (externalOrderId is not null ||
                        scopeId is null || scopeId == Guid.Empty ||
                        marketplaceAccountId is null ||
                        marketplaceAccountId == Guid.Empty ||
                        postingNumber is null ||
                        postingNumber.Any(ch =>
                            !char.IsAsciiDigit(ch) && ch != '-') ||
                        !postingNumber.Any(char.IsAsciiDigit) ||
                        explicitSku is null ||
                        explicitSku[0] == '0' ||
                        !explicitSku.All(char.IsAsciiDigit) ||
                        explicitOrdinal is null ||
                        explicitOrdinal < 1 ||
                        explicitOrdinal > 1000 ||
                        revision is null ||
                        revision < 1)) ||
                gtin is null ||
                gtin.Length != 14 ||
                !gtin.All(char.IsAsciiDigit) ||
                markingCode is null ||
                markingCode.Length < 16 ||
                markingCode[0] != (byte)'0' ||
                markingCode[1] != (byte)'1' ||
                !markingCode.AsSpan(2, 14).SequenceEqual(
                    System.Text.Encoding.ASCII.GetBytes(gtin)))
                throw Invalid();
            // The lease takes the marking-code array itself, not a copy; OzonUnit is null for the
            // base schema.
            var result = new ChzVerificationLease(
                verificationId.Value,
                leaseToken.Value,
                legalEntityId.Value,
                expectedWorkstationId,
                expiresAt.Value,
                externalOrderId,
                gtin,
                markingCode,
                ozon
                    ? new OzonChzUnit(
                        scopeId.Value,
                        marketplaceAccountId.Value,
                        postingNumber,
                        explicitSku,
                        explicitOrdinal.Value,
                        revision.Value)
                    : null);
            // Clearing the local hands ownership to result, so the finally block does not wipe
            // bytes the lease still needs.
            markingCode = null;
            return result;
        }
        finally
        {
            if (markingCode is not null)
                CryptographicOperations.ZeroMemory(markingCode);
        }
    }

    /// <summary>
    /// Advances from the property name to its value and throws unless that value is a string the
    /// reader parses as a Guid.
    /// </summary>
    private static Guid ReadGuid(ref Utf8JsonReader reader)
    {
        if (!reader.Read() ||
            reader.TokenType != JsonTokenType.String ||
            !reader.TryGetGuid(out var value))
            throw Invalid();
        return value;
    }

    private static DateTimeOffset ReadDateTimeOffset(ref Utf8JsonReader reader)
    {
        if (!reader.Read() ||
            reader.TokenType != JsonTokenType.String ||
            !reader.TryGetDateTimeOffset(out var value))
            throw Invalid();
        return value;
    }

    /// <summary>
    /// The bounds apply to the raw UTF-8 byte length of the token, escape sequences included, not
    /// to the length of the returned string; an empty string is rejected.
    /// </summary>
    private static string ReadBoundedString(ref Utf8JsonReader reader, int max)
    {
        if (!reader.Read() ||
            reader.TokenType != JsonTokenType.String ||
            reader.ValueSpan.Length <= 0 ||
            reader.ValueSpan.Length > max)
            throw Invalid();
        return reader.GetString();
    }

    /// <summary>
    /// Returns false instead of throwing for any value other than the literal false, so the caller
    /// decides to reject.
    /// </summary>
    private static bool ReadFalse(ref Utf8JsonReader reader) =>
        reader.Read() && reader.TokenType == JsonTokenType.False;

    /// <summary>
    /// Every rule failure that Parse detects itself, other than size, uses this one code.
    /// </summary>
    private static ChzVerificationWorkerException Invalid() =>
        new("CHZ_AGENT_LEASE_INVALID");
}

internal sealed record OzonChzUnit(
    Guid ScopeId,
    Guid MarketplaceAccountId,
    string PostingNumber,
    string Sku,
    int Ordinal,
    long AssignmentRevision);

/// <summary>
/// Exposes the checked lease fields and hands out the private marking code only as copies; Dispose
/// wipes it.
/// </summary>
internal sealed class ChzVerificationLease : IDisposable
{
    private byte[] markingCode;

    internal ChzVerificationLease(
        Guid verificationId,
        Guid leaseToken,
        Guid legalEntityId,
        string workstationId,
        DateTimeOffset leaseExpiresAtUtc,
        string externalOrderId,
        string gtin,
        byte[] markingCode,
        OzonChzUnit ozonUnit = null)
    {
        VerificationId = verificationId;
        LeaseToken = leaseToken;
        LegalEntityId = legalEntityId;
        WorkstationId = workstationId;
        LeaseExpiresAtUtc = leaseExpiresAtUtc;
        ExternalOrderId = externalOrderId;
        Gtin = gtin;
        this.markingCode = markingCode;
        OzonUnit = ozonUnit;
    }

    internal Guid VerificationId { get; }
    internal Guid LeaseToken { get; }
    internal Guid LegalEntityId { get; }
    internal string WorkstationId { get; }
    internal DateTimeOffset LeaseExpiresAtUtc { get; }
    internal string ExternalOrderId { get; }
    internal OzonChzUnit OzonUnit { get; }
    internal string Gtin { get; }

    /// <summary>
    /// Each call returns a new copy that the caller must wipe. After Dispose the field is null and
    /// this throws ObjectDisposedException.
    /// </summary>
    internal byte[] CopyMarkingCode() =>
        markingCode?.ToArray() ??
        throw new ObjectDisposedException(nameof(ChzVerificationLease));

    /// <summary>
    /// A second call finds the field null and does nothing.
    /// </summary>
    public void Dispose()
    {
        if (markingCode is not null)
        {
            CryptographicOperations.ZeroMemory(markingCode);
            markingCode = null;
        }
    }
}
