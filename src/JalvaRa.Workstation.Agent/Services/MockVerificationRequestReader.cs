/*
 * Turns an HTTP request body into a MockVerificationWorkItem through a strict JSON contract.
 * ReadAsync checks the declared length, reads exactly that many bytes into a scratch buffer and
 * passes it to Parse. Parse walks the tokens with a Utf8JsonReader and fills one local per allowed
 * property through the bounded ReadBoundedString, ReadGuid and ReadBase64 helpers. Every rejection
 * becomes an AgentStateException built by Invalid, with VERIFICATION_BODY_INVALID,
 * VERIFICATION_JSON_INVALID or VERIFICATION_CONTRACT_INVALID as its code. The request buffer, and
 * any decoded byte arrays not handed to the work item, are zeroed before control leaves.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace JalvaRa.Workstation.Agent.Services;

internal static class MockVerificationRequestReader
{
    /// <summary>
    /// Equals the number of property names Parse accepts; because unknown and repeated names are
    /// rejected, a count of ten means each one appeared exactly once.
    /// </summary>
    private const int RequiredPropertyCount = 10;

    internal static async Task<MockVerificationWorkItem> ReadAsync(
        HttpRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A missing, zero, negative or over-16384 Content-Length is rejected before anything is
        // allocated, so a body sent without a declared length never reaches the parser.
        if (!request.ContentLength.HasValue
            || request.ContentLength.GetValueOrDefault() <= 0
            || request.ContentLength.GetValueOrDefault() > 16384)
        {
            throw Invalid("VERIFICATION_BODY_INVALID");
        }

        // The buffer is sized from the header alone, at most 16384 bytes after the check above, so
        // the checked cast cannot overflow.
        var body = GC.AllocateUninitializedArray<byte>(checked((int)request.ContentLength!.Value));
        try
        {
            // ReadExactlyAsync fails with EndOfStreamException when the body ends before the
            // declared length; only JsonException is mapped below, so that exception propagates
            // unchanged. Bytes beyond the declared length are left unread.
            await request.Body.ReadExactlyAsync(body, cancellationToken);
            return Parse(body);
        }
        catch (JsonException)
        {
            throw Invalid("VERIFICATION_JSON_INVALID");
        }
        finally
        {
            // Runs on success too: Parse copies strings and decoded Base64 into new objects, so
            // wiping the raw body leaves the returned item intact.
            CryptographicOperations.ZeroMemory(body);
        }
    }

    private static MockVerificationWorkItem Parse(ReadOnlySpan<byte> body)
    {
        // The reader treats the span as the final block, so truncated input surfaces as
        // JsonException; comments, trailing commas and nesting deeper than 8 are refused.
        var decoder = new Utf8JsonReader(body, new JsonReaderOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 8
        });
        if (!decoder.Read() || decoder.TokenType != JsonTokenType.StartObject)
        {
            throw Invalid("VERIFICATION_JSON_INVALID");
        }

        string? schema = null;
        Guid sessionId = Guid.Empty;
        Guid tenantId = Guid.Empty;
        Guid verificationId = Guid.Empty;
        Guid leaseToken = Guid.Empty;
        string? workstationId = null;
        string? externalOrderId = null;
        string? gtin = null;
        byte[]? expectedDigest = null;
        byte[]? markingCode = null;
        // Ordinal comparison, so "Schema" and "schema" are different names, and the former falls
        // to the default case.
        var names = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            while (decoder.Read() && decoder.TokenType != JsonTokenType.EndObject)
            {
                if (decoder.TokenType != JsonTokenType.PropertyName)
                {
                    throw Invalid("VERIFICATION_JSON_INVALID");
                }

                var name = decoder.GetString() ?? throw Invalid("VERIFICATION_JSON_INVALID");
                // A repeated name is refused even if its value would be valid; Read moves the
                // reader onto the value token that the helpers inspect.
                if (!names.Add(name) || !decoder.Read())
                {
                    throw Invalid("VERIFICATION_CONTRACT_INVALID");
                }

                switch (name)
                {
                    case "schema":
                        schema = ReadBoundedString(ref decoder, 128);
                        break;
                    case "sessionId":
                        sessionId = ReadGuid(ref decoder);
                        break;
                    case "tenantId":
                        tenantId = ReadGuid(ref decoder);
                        break;
                    case "verificationId":
                        verificationId = ReadGuid(ref decoder);
                        break;
                    case "leaseToken":
                        leaseToken = ReadGuid(ref decoder);
                        break;
                    case "workstationId":
                        workstationId = ReadBoundedString(ref decoder, 128);
                        break;
                    case "externalOrderId":
                        externalOrderId = ReadBoundedString(ref decoder, 64);
                        break;
                    case "gtin":
                        gtin = ReadBoundedString(ref decoder, 14);
                        break;
                    case "markingCodeSha256Base64":
                        expectedDigest = ReadBase64(ref decoder, 32);
                        break;
                    case "markingCodeBase64":
                        markingCode = ReadBase64(ref decoder, 85);
                        break;
                    default:
                        throw Invalid("VERIFICATION_CONTRACT_INVALID");
                }
            }

            // Reaching here without EndObject, or with another token after it, fails. The Guid
            // fields have no null state, so the name count is what proves that each of them was
            // supplied.
            if (decoder.TokenType != JsonTokenType.EndObject || decoder.Read()
                || names.Count != RequiredPropertyCount
                || schema is null || workstationId is null || externalOrderId is null || gtin is null
                || expectedDigest is null || markingCode is null)
            {
                throw Invalid("VERIFICATION_CONTRACT_INVALID");
            }

            var item = new MockVerificationWorkItem(
                schema, sessionId, tenantId, verificationId, leaseToken, workstationId,
                externalOrderId, gtin, expectedDigest, markingCode);
            // Ownership of both arrays has passed to the item; clearing the locals keeps the
            // finally block from zeroing bytes the item still needs.
            expectedDigest = null;
            markingCode = null;
            return item;
        }
        finally
        {
            // Non-null arrays remain here only when parsing failed. For example, a valid digest
            // followed by a bad markingCodeBase64 value causes the digest already decoded to be
            // zeroed.
            if (expectedDigest is not null)
            {
                CryptographicOperations.ZeroMemory(expectedDigest);
            }

            if (markingCode is not null)
            {
                CryptographicOperations.ZeroMemory(markingCode);
            }
        }
    }

    /// <summary>
    /// GetString unescapes first, so the limit counts UTF-16 chars of the decoded text: a 14-char
    /// gtin passes and 15 fails. Empty strings and any control character, including an escaped \n,
    /// are refused.
    /// </summary>
    private static string ReadBoundedString(ref Utf8JsonReader reader, int maximumLength)
    {
        if (reader.TokenType != JsonTokenType.String)
        {
            throw Invalid("VERIFICATION_CONTRACT_INVALID");
        }

        var value = reader.GetString();
        if (string.IsNullOrEmpty(value) || value.Length > maximumLength || value.Any(char.IsControl))
        {
            throw Invalid("VERIFICATION_CONTRACT_INVALID");
        }

        return value;
    }

    /// <summary>
    /// Only a JSON string is accepted; numbers or null fail before any parsing, and so does a
    /// string that TryGetGuid cannot parse.
    /// </summary>
    private static Guid ReadGuid(ref Utf8JsonReader reader)
    {
        if (reader.TokenType != JsonTokenType.String || !reader.TryGetGuid(out var value))
        {
            throw Invalid("VERIFICATION_CONTRACT_INVALID");
        }

        return value;
    }

    /// <summary>
    /// The limit applies to decoded bytes, not characters: a 44-char Base64 string decodes to 32
    /// bytes and meets the digest length, while 31 or 33 bytes are refused. A decoded array of the
    /// wrong length is zeroed before the error is thrown.
    /// </summary>
    private static byte[] ReadBase64(ref Utf8JsonReader reader, int exactLength)
    {
        if (reader.TokenType != JsonTokenType.String)
        {
            throw Invalid("VERIFICATION_CONTRACT_INVALID");
        }

        if (!reader.TryGetBytesFromBase64(out var value) || value.Length != exactLength)
        {
            CryptographicOperations.ZeroMemory(value);
            throw Invalid("VERIFICATION_CONTRACT_INVALID");
        }

        return value;
    }

    private static AgentStateException Invalid(string code)
        => new(code, 400, false, false, 0);
}
