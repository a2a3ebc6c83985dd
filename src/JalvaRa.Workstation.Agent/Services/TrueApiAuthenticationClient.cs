/*
 * Validates the two replies of a challenge-based sign-in and builds the request sent between them.
 * ParseChallengeResponse reads the challenge id and data from the first reply. CreateSignInRequest
 * writes that id with a caller-supplied attached signature and an optional INN.
 * ParseSignInResponse streams the second reply, keeps only a 36-character lowercase GUID token and
 * an optional expiry, and wraps them in a TrueApiAuthenticationResult. Every rejection throws
 * TrueApiAuthenticationException with a code for the failure, and buffers that held reply or
 * request bytes are zeroed before returning.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalvaRa.Workstation.Agent.Services;

internal static class TrueApiAuthenticationContract
{
    internal const string ChallengeEndpoint = "auth/key";
    internal const string SignInEndpoint = "auth/simpleSignIn";
    /// <summary>
    /// Limit on the challenge data text in characters, applied after the reply is parsed.
    /// </summary>
    internal const int MaximumChallengeCharacters = 4096;
    /// <summary>
    /// That is 524288 characters. It bounds both the attached signature being sent and the optional
    /// extra token value received.
    /// </summary>
    internal const int MaximumSignatureCharacters = 512 * 1024;
    /// <summary>
    /// Caps the sign-in reply at 1 MiB; the challenge reply has its own 16 KiB cap.
    /// </summary>
    internal const int MaximumResponseBodyBytes = 1024 * 1024;

    /// <summary>
    /// Expects an object with exactly two string members, uuid and data. The count check together
    /// with both lookups rules out any other member, and uuid must be a hyphenated 36-character
    /// GUID in "D" format.
    /// </summary>
    internal static TrueApiChallenge ParseChallengeResponse(ReadOnlySpan<byte> body)
    {
        // Checked before copying so only bounded input is duplicated.
        if (body.IsEmpty || body.Length > 16 * 1024)
        {
            throw new TrueApiAuthenticationException(
                "TRUE_API_AUTH_CHALLENGE_SIZE_INVALID",
                challengeReceived: false,
                tokenReceived: false,
                expireDateReceived: false);
        }

        // Copied so the finally block can zero the parsed bytes.
        var material = body.ToArray();
        try
        {
            using var document = JsonDocument.Parse(
                material,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 4
                });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || root.EnumerateObject().Count() != 2
                || !root.TryGetProperty("uuid", out var uuidElement)
                || !root.TryGetProperty("data", out var dataElement)
                || uuidElement.ValueKind != JsonValueKind.String
                || dataElement.ValueKind != JsonValueKind.String
                || !Guid.TryParseExact(uuidElement.GetString(), "D", out var uuid))
            {
                throw new TrueApiAuthenticationException(
                    "TRUE_API_AUTH_CHALLENGE_INVALID",
                    challengeReceived: false,
                    tokenReceived: false,
                    expireDateReceived: false);
            }

            var data = dataElement.GetString();
            // Data must be 1 to 4096 characters with no control characters such as line breaks.
            if (string.IsNullOrEmpty(data)
                || data.Length > MaximumChallengeCharacters
                || data.Any(char.IsControl))
            {
                throw new TrueApiAuthenticationException(
                    "TRUE_API_AUTH_CHALLENGE_INVALID",
                    challengeReceived: false,
                    tokenReceived: false,
                    expireDateReceived: false);
            }

            return new TrueApiChallenge(uuid, data);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(material);
        }
    }

    /// <summary>
    /// Validates the signature text and the INN before writing anything. It then emits uuid, data,
    /// unitedToken = true, and inn only when one is supplied. A null INN omits the field; a present
    /// INN must be 10 or 12 ASCII digits.
    /// </summary>
    internal static byte[] CreateSignInRequest(
        TrueApiChallenge challenge,
        string attachedSignatureBase64,
        string? organisationInn)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        // This checks shape only; the signature is not decoded.
        if (!IsValidBase64Envelope(attachedSignatureBase64))
        {
            throw new TrueApiAuthenticationException(
                "TRUE_API_AUTH_SIGNATURE_INVALID",
                challengeReceived: false,
                tokenReceived: false,
                expireDateReceived: false);
        }

        if (organisationInn is not null
            && (organisationInn.Length is not 10 and not 12 || !organisationInn.All(char.IsAsciiDigit)))
        {
            throw new TrueApiAuthenticationException(
                "TRUE_API_AUTH_INN_INVALID",
                challengeReceived: false,
                tokenReceived: false,
                expireDateReceived: false);
        }

        using var output = new MemoryStream();
        try
        {
            // The inner using disposes the writer, flushing it into the stream before ToArray
            // copies the bytes. Calling ToArray inside the block could return an empty or partial
            // array.
            using (var writer = new Utf8JsonWriter(output))
            {
                writer.WriteStartObject();
                // The Guid is written in its hyphenated form.
                writer.WriteString("uuid", challenge.Uuid);
                writer.WriteString("data", attachedSignatureBase64);
                writer.WriteBoolean("unitedToken", true);
                if (organisationInn is not null)
                {
                    writer.WriteString("inn", organisationInn);
                }
                writer.WriteEndObject();
            }

            return output.ToArray();
        }
        finally
        {
            // ToArray returned a copy, so zeroing the stream's internal buffer leaves the result
            // intact. TryGetBuffer succeeds for a stream made with the default constructor.
            if (output.TryGetBuffer(out var buffer))
            {
                CryptographicOperations.ZeroMemory(buffer.AsSpan());
            }
        }
    }

    /// <summary>
    /// Reads the reply token by token with Utf8JsonReader rather than building a document, so the
    /// token is copied straight into a 36-byte array this method controls. uuidToken is required
    /// and expireDate and token are optional. Any other member is allowed only with a scalar value.
    /// </summary>
    internal static TrueApiAuthenticationResult ParseSignInResponse(
        ReadOnlySpan<byte> body,
        DateTimeOffset referenceTimeUtc)
    {
        if (body.IsEmpty || body.Length > MaximumResponseBodyBytes)
        {
            throw new TrueApiAuthenticationException(
                "TRUE_API_AUTH_RESPONSE_SIZE_INVALID",
                challengeReceived: false,
                tokenReceived: false,
                expireDateReceived: false);
        }

        var reader = new Utf8JsonReader(body, new JsonReaderOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 4
        });
        // The root must be an object; any other first token is rejected.
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            throw new TrueApiAuthenticationException(
                "TRUE_API_AUTH_RESPONSE_INVALID",
                challengeReceived: false,
                tokenReceived: false,
                expireDateReceived: false);
        }

        byte[]? tokenMaterial = null;
        DateTimeOffset? expireAtUtc = null;
        var additionalTokenReceived = false;
        var expireDateReceived = false;
        try
        {
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    throw new TrueApiAuthenticationException(
                        "TRUE_API_AUTH_RESPONSE_INVALID",
                        challengeReceived: false,
                        tokenReceived: false,
                        expireDateReceived: false);
                }

                // A second uuidToken is rejected because tokenMaterial is already set.
                if (reader.ValueTextEquals("uuidToken"u8))
                {
                    if (tokenMaterial is not null || !reader.Read() || reader.TokenType != JsonTokenType.String)
                    {
                        throw new TrueApiAuthenticationException(
                            "TRUE_API_AUTH_TOKEN_INVALID",
                            challengeReceived: false,
                            tokenReceived: false,
                            expireDateReceived: false);
                    }

                    // 36 bytes is the length of a hyphenated GUID. CopyString throws
                    // ArgumentException when the unescaped value is longer, which becomes a token
                    // error while the finally block still zeroes the array.
                    tokenMaterial = new byte[36];
                    int tokenLength;
                    try
                    {
                        tokenLength = reader.CopyString(tokenMaterial);
                    }
                    catch (ArgumentException)
                    {
                        throw new TrueApiAuthenticationException(
                            "TRUE_API_AUTH_TOKEN_INVALID",
                            challengeReceived: false,
                            tokenReceived: false,
                            expireDateReceived: false);
                    }
                    // A shorter value fails the length check. IsLowercaseGuid rejects uppercase
                    // hex and misplaced hyphens, then Utf8Parser confirms a non-empty GUID that
                    // uses all 36 bytes.
                    if (tokenLength != tokenMaterial.Length
                        || !IsLowercaseGuid(tokenMaterial)
                        || !Utf8Parser.TryParse(tokenMaterial, out Guid parsedToken, out var bytesConsumed, 'D')
                        || parsedToken == Guid.Empty
                        || bytesConsumed != tokenMaterial.Length)
                    {
                        throw new TrueApiAuthenticationException(
                            "TRUE_API_AUTH_TOKEN_INVALID",
                            challengeReceived: false,
                            tokenReceived: false,
                            expireDateReceived: false);
                    }
                }
                else if (reader.ValueTextEquals("expireDate"u8))
                {
                    // expireDateReceived is set just below, so any second expireDate member is
                    // rejected here.
                    if (expireDateReceived || !reader.Read() || reader.TokenType != JsonTokenType.String)
                    {
                        throw new TrueApiAuthenticationException(
                            "TRUE_API_AUTH_EXPIRY_INVALID",
                            challengeReceived: false,
                            tokenReceived: false,
                            expireDateReceived: false);
                    }

                    expireDateReceived = true;
                    var expireDate = reader.GetString();
                    // Requires millisecond precision and a literal Z, so a time written as
                    // T10:00:00.000Z passes but T10:00:00Z fails. AssumeUniversal with
                    // AdjustToUniversal gives a zero offset.
                    if (!DateTimeOffset.TryParseExact(
                        expireDate,
                        "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var parsedExpiry))
                    {
                        throw new TrueApiAuthenticationException(
                            "TRUE_API_AUTH_EXPIRY_INVALID",
                            challengeReceived: false,
                            tokenReceived: false,
                            expireDateReceived: false);
                    }
                    expireAtUtc = parsedExpiry;
                }
                else if (reader.ValueTextEquals("token"u8))
                {
                    // The extra token is only length-checked on its raw bytes (1 to 524288) and
                    // never copied; only the fact that it arrived is kept.
                    if (additionalTokenReceived
                        || !reader.Read()
                        || reader.TokenType != JsonTokenType.String
                        || reader.ValueSpan.Length is < 1 or > MaximumSignatureCharacters)
                    {
                        throw new TrueApiAuthenticationException(
                            "TRUE_API_AUTH_ADDITIONAL_TOKEN_INVALID",
                            challengeReceived: false,
                            tokenReceived: false,
                            expireDateReceived: false);
                    }
                    additionalTokenReceived = true;
                }
                else if (!reader.Read()
                         || reader.TokenType is JsonTokenType.StartObject or JsonTokenType.EndObject
                             or JsonTokenType.StartArray or JsonTokenType.EndArray)
                {
                    throw new TrueApiAuthenticationException(
                        "TRUE_API_AUTH_RESPONSE_FIELD_INVALID",
                        challengeReceived: false,
                        tokenReceived: false,
                        expireDateReceived: false);
                }
            }

            // Requires that the loop stopped at the closing brace rather than at end of input,
            // that no token follows it, and that a uuidToken was seen.
            if (reader.TokenType != JsonTokenType.EndObject
                || reader.Read()
                || tokenMaterial is null)
            {
                throw new TrueApiAuthenticationException(
                    "TRUE_API_AUTH_RESPONSE_INVALID",
                    challengeReceived: false,
                    tokenReceived: false,
                    expireDateReceived: false);
            }

            // With a reference time of 12:00, an expiry from 11:55 through 22:05 is accepted. A
            // missing expiry skips this check.
            var clockTolerance = TimeSpan.FromMinutes(5);
            if (expireAtUtc is not null
                && (expireAtUtc.Value < referenceTimeUtc.Subtract(clockTolerance)
                    || expireAtUtc.Value > referenceTimeUtc.AddHours(10).Add(clockTolerance)))
            {
                throw new TrueApiAuthenticationException(
                    "TRUE_API_AUTH_EXPIRY_OUTSIDE_LIMIT",
                    challengeReceived: false,
                    tokenReceived: false,
                    expireDateReceived: false);
            }

            // Ownership of tokenMaterial moves to the token. Nulling the local stops the finally
            // block from zeroing bytes the token now holds.
            var token = new SensitiveTrueApiToken(tokenMaterial, expireAtUtc);
            tokenMaterial = null;
            return new TrueApiAuthenticationResult(
                token,
                additionalTokenReceived,
                expireDateReceived,
                "AUTH_SUCCEEDED");
        }
        finally
        {
            // Clears a partly read or rejected token on every failure path.
            if (tokenMaterial is not null)
            {
                CryptographicOperations.ZeroMemory(tokenMaterial);
            }
        }
    }

    /// <summary>
    /// Checks length and alphabet only: the text must be non-empty, at most 524288 characters, a
    /// multiple of 4, and made of letters, digits, '+', '/' and '='.
    /// </summary>
    private static bool IsValidBase64Envelope(string value)
    {
        if (string.IsNullOrEmpty(value)
            || value.Length > MaximumSignatureCharacters
            || value.Length % 4 != 0)
        {
            return false;
        }

        foreach (var character in value)
        {
            if (!char.IsAsciiLetterOrDigit(character)
                && character is not '+' and not '/' and not '=')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Positions 8, 13, 18 and 23 must be '-', and every other byte must be 0-9 or a-f. The caller
    /// has already checked the length.
    /// </summary>
    private static bool IsLowercaseGuid(ReadOnlySpan<byte> value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            var expectsHyphen = index is 8 or 13 or 18 or 23;
            if (expectsHyphen)
            {
                if (character != '-')
                {
                    return false;
                }
            }
            else if (!char.IsAsciiDigit((char)character)
                     && character is < (byte)'a' or > (byte)'f')
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// Uuid is written back by CreateSignInRequest; Data is the challenge text after
/// ParseChallengeResponse has checked it.
/// </summary>
internal sealed record TrueApiChallenge(Guid Uuid, string Data);
