/*
 * Verifies a signed workstation policy envelope and turns it into a TrustedApplyPolicyRequest.
 * ParseAndVerify bounds the inputs and parses the outer JSON, which must have a fixed shape. It
 * then decodes the base64 payload and signature and checks an HMAC-SHA256 keyed with the device
 * token. Only after that does it deserialize the payload and apply the binding rules on
 * workstation, times and tenants. Each rejection throws a SignedPolicyException whose Code names
 * the stage that failed, and the byte copies made along the way are zeroed in a finally block.
 * RunFixedSelfTest uses a fixed key to check one accepted envelope and one with a changed payload.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalvaRa.Workstation.Agent.Contracts;

namespace JalvaRa.Workstation.Agent.Services;

internal static class SignedWorkstationPolicyContract
{
    /// <summary>
    /// Checked before the envelope is copied or parsed, so oversized input is rejected without
    /// allocating a JSON document.
    /// </summary>
    private const int MaximumEnvelopeBytes = 64 * 1024;
    /// <summary>
    /// Caps the decoded payload; ReadBase64 turns this into a limit of 43692 base64 characters,
    /// from ((32768 + 2) / 3) * 4.
    /// </summary>
    private const int MaximumPayloadBytes = 32 * 1024;
    /// <summary>
    /// Used both for deserializing and for the self-test's serializing, so property names
    /// round-trip. It keeps web camelCase naming but is case-sensitive, rejects unknown properties,
    /// comments and trailing commas, and caps nesting at 16.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        MaxDepth = 16
    };

    /// <summary>
    /// Returns the request only when every check passes and throws SignedPolicyException otherwise.
    /// nowUtc is the reference for all the time rules, and expectedWorkstationId must equal the
    /// signed WorkstationId exactly.
    /// </summary>
    internal static TrustedApplyPolicyRequest ParseAndVerify(
        ReadOnlySpan<byte> envelopeJson,
        ReadOnlySpan<byte> deviceToken,
        string expectedWorkstationId,
        DateTimeOffset nowUtc)
    {
        // The device token, used as the HMAC key, must be 32 to 512 bytes. The expected
        // workstation id must pass IsSafeWorkstationId before it is compared with anything.
        if (envelopeJson.IsEmpty
            || envelopeJson.Length > MaximumEnvelopeBytes
            || deviceToken.Length is < 32 or > 512
            || !IsSafeWorkstationId(expectedWorkstationId))
        {
            throw new SignedPolicyException("SIGNED_POLICY_INPUT_INVALID");
        }

        // Copied so the finally block can zero the envelope bytes this method holds; the caller's
        // span is left as it is.
        var envelopeMaterial = envelopeJson.ToArray();
        byte[]? payload = null;
        byte[]? signature = null;
        try
        {
            using var document = JsonDocument.Parse(
                envelopeMaterial,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 4
                });
            var root = document.RootElement;
            // Exactly five properties are allowed, and all five are looked up by name here or in
            // ReadBase64, so no extra member can be present. Both exposure flags must be real JSON
            // booleans set to false.
            if (root.ValueKind != JsonValueKind.Object
                || root.EnumerateObject().Count() != 5
                || !StringEquals(root, "schema", "jalvara.chz-agent-policy-envelope.v1")
                || !BooleanEquals(root, "deviceTokenExposed", expected: false)
                || !BooleanEquals(root, "signingKeyExposed", expected: false))
            {
                throw new SignedPolicyException("SIGNED_POLICY_ENVELOPE_INVALID");
            }

            payload = ReadBase64(root, "payloadBase64", MaximumPayloadBytes);
            // A 32-byte limit allows at most 44 base64 characters. The exact-length check below
            // still rejects a signature that decodes shorter.
            signature = ReadBase64(root, "signatureBase64", 32);
            if (signature.Length != 32)
            {
                throw new SignedPolicyException("SIGNED_POLICY_SIGNATURE_INVALID");
            }

            Span<byte> expectedSignature = stackalloc byte[32];
            // The MAC covers the decoded payload bytes rather than the base64 text, keyed by the
            // device token.
            HMACSHA256.HashData(deviceToken, payload, expectedSignature);
            // The comparison runs in constant time. The computed MAC is zeroed before the branch
            // so it does not outlive the check.
            var signatureMatches = CryptographicOperations.FixedTimeEquals(signature, expectedSignature);
            CryptographicOperations.ZeroMemory(expectedSignature);
            if (!signatureMatches)
            {
                throw new SignedPolicyException("SIGNED_POLICY_SIGNATURE_INVALID");
            }

            // Deserialized only after the MAC matches, so unverified bytes never reach the
            // serializer. A JSON null payload is treated as invalid.
            var request = JsonSerializer.Deserialize<TrustedApplyPolicyRequest>(payload, PayloadOptions)
                          ?? throw new SignedPolicyException("SIGNED_POLICY_PAYLOAD_INVALID");
            // With now at 12:00, IssuedAtUtc may be as late as 12:05, and ExpiresAtUtc must be
            // after both 12:00 and the issue time. The span from issue to expiry may not exceed 10
            // hours. MaximumShiftMinutes must be 1 to 540, and there must be 1 to 16 tenants.
            if (!string.Equals(request.Schema, "velrinix.workstation-agent.policy.apply.v2", StringComparison.Ordinal)
                || !string.Equals(request.Mode, "production", StringComparison.Ordinal)
                || !string.Equals(request.WorkstationId, expectedWorkstationId, StringComparison.Ordinal)
                || !IsSemanticVersion(request.MinimumAgentVersion)
                || request.PolicyEpoch < 1
                || request.IssuedAtUtc > nowUtc.AddMinutes(5)
                || request.ExpiresAtUtc <= nowUtc
                || request.ExpiresAtUtc <= request.IssuedAtUtc
                || request.ExpiresAtUtc - request.IssuedAtUtc > TimeSpan.FromHours(10)
                || request.MaximumShiftMinutes is < 1 or > 540
                || request.AllowedTenants is null
                || request.AllowedTenants.Count is < 1 or > 16)
            {
                throw new SignedPolicyException("SIGNED_POLICY_BINDING_INVALID");
            }

            // Holds (TenantId, LegalEntityId) pairs; Add returns false on a repeat, which rejects
            // duplicate tenant bindings.
            var tenantKeys = new HashSet<(Guid TenantId, Guid LegalEntityId)>();
            foreach (var tenant in request.AllowedTenants)
            {
                // Each tenant needs non-empty ids, an INN of exactly 10 or 12 ASCII digits, and 1
                // to 16 unique certificate hashes of 64 hex characters each. Comparing a hash with
                // its lowercase form rejects any uppercase A-F.
                if (tenant is null
                    || tenant.TenantId == Guid.Empty
                    || tenant.LegalEntityId == Guid.Empty
                    || !tenantKeys.Add((tenant.TenantId, tenant.LegalEntityId))
                    || tenant.OrganisationInn.Length is not 10 and not 12
                    || !tenant.OrganisationInn.All(char.IsAsciiDigit)
                    || tenant.AllowedCertificateSha256 is null
                    || tenant.AllowedCertificateSha256.Count is < 1 or > 16
                    || tenant.AllowedCertificateSha256.Any(static value =>
                        value.Length != 64
                        || !value.All(char.IsAsciiHexDigit)
                        || !string.Equals(value, value.ToLowerInvariant(), StringComparison.Ordinal))
                    || tenant.AllowedCertificateSha256.Distinct(StringComparer.Ordinal).Count()
                        != tenant.AllowedCertificateSha256.Count)
                {
                    throw new SignedPolicyException("SIGNED_POLICY_TENANT_BINDING_INVALID");
                }
            }

            return request;
        }
        catch (JsonException)
        {
            // Thrown by JsonDocument.Parse or by deserialization, including for unknown payload
            // members. SignedPolicyException is not caught here and keeps its own code.
            throw new SignedPolicyException("SIGNED_POLICY_JSON_INVALID");
        }
        catch (FormatException)
        {
            // Convert.FromBase64String throws this for malformed base64 in either field.
            throw new SignedPolicyException("SIGNED_POLICY_BASE64_INVALID");
        }
        finally
        {
            // Runs on every exit path, including after a successful return.
            CryptographicOperations.ZeroMemory(envelopeMaterial);
            if (payload is not null)
            {
                CryptographicOperations.ZeroMemory(payload);
            }
            if (signature is not null)
            {
                CryptographicOperations.ZeroMemory(signature);
            }
        }
    }

    /// <summary>
    /// Signs a fixed request with a fixed key and expects it to be accepted. It then flips one
    /// payload bit and expects SIGNED_POLICY_SIGNATURE_INVALID. A mismatch returns false, and any
    /// other exception propagates to the caller.
    /// </summary>
    internal static bool RunFixedSelfTest()
    {
        // This key is 39 bytes, inside the 32 to 512 byte range ParseAndVerify requires for a
        // device token.
        var sharedKey = "fixed-non-secret-signed-policy-key-0001"u8.ToArray();
        byte[]? payload = null;
        byte[]? signature = null;
        byte[]? envelope = null;
        try
        {
            // Serves as the reference now and anchors the two timestamps, one minute before and
            // one hour after. That gives a 61-minute span inside every time rule.
            var issuedAt = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
            var request = new TrustedApplyPolicyRequest(
                "velrinix.workstation-agent.policy.apply.v2",
                "production",
                "fixed-workstation-1",
                "0.5.0",
                1,
                60,
                issuedAt.AddMinutes(-1),
                issuedAt.AddHours(1),
                [
                    new AllowedTenantDto(
                        Guid.Parse("11111111-1111-1111-1111-111111111111"),
                        Guid.Parse("22222222-2222-2222-2222-222222222222"),
                        "1234567890",
                        [new string('a', 64)])
                ]);
            // Serialized with PayloadOptions so the camelCase names match what deserialization
            // will demand.
            payload = JsonSerializer.SerializeToUtf8Bytes(request, PayloadOptions);
            signature = HMACSHA256.HashData(sharedKey, payload);
            // The anonymous type supplies exactly the five envelope members, with names already in
            // the form the parser looks up.
            envelope = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = "jalvara.chz-agent-policy-envelope.v1",
                payloadBase64 = Convert.ToBase64String(payload),
                signatureBase64 = Convert.ToBase64String(signature),
                deviceTokenExposed = false,
                signingKeyExposed = false
            }, PayloadOptions);
            // Passing issuedAt as now makes the result independent of the real clock.
            var accepted = ParseAndVerify(envelope, sharedKey, "fixed-workstation-1", issuedAt);
            if (accepted.PolicyEpoch != 1 || accepted.WorkstationId != "fixed-workstation-1")
            {
                return false;
            }

            // The serialized payload starts with '{' (0x7B), which this turns into 0x7A, so the
            // original signature no longer matches. Because the MAC is checked before
            // deserialization, the expected code is the signature one rather than a JSON error.
            payload[0] ^= 0x01;
            var tamperedEnvelope = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = "jalvara.chz-agent-policy-envelope.v1",
                payloadBase64 = Convert.ToBase64String(payload),
                signatureBase64 = Convert.ToBase64String(signature),
                deviceTokenExposed = false,
                signingKeyExposed = false
            }, PayloadOptions);
            try
            {
                ParseAndVerify(tamperedEnvelope, sharedKey, "fixed-workstation-1", issuedAt);
                return false;
            }
            catch (SignedPolicyException exception) when (exception.Code == "SIGNED_POLICY_SIGNATURE_INVALID")
            {
                return true;
            }
            finally
            {
                // ParseAndVerify zeroes only its own copy, so the test clears its envelope buffers
                // itself.
                CryptographicOperations.ZeroMemory(tamperedEnvelope);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sharedKey);
            if (payload is not null)
            {
                CryptographicOperations.ZeroMemory(payload);
            }
            if (signature is not null)
            {
                CryptographicOperations.ZeroMemory(signature);
            }
            if (envelope is not null)
            {
                CryptographicOperations.ZeroMemory(envelope);
            }
        }
    }

    /// <summary>
    /// Reads a required string property and decodes it. The precheck rejects text under 4
    /// characters or longer than the base64 length of maximumBytes; for 32 that is ((32 + 2) / 3) *
    /// 4 = 44. Since 44 unpadded characters decode to 33 bytes, the decoded length is checked
    /// again.
    /// </summary>
    private static byte[] ReadBase64(JsonElement root, string propertyName, int maximumBytes)
    {
        if (!root.TryGetProperty(propertyName, out var property)
            || property.ValueKind != JsonValueKind.String)
        {
            throw new SignedPolicyException("SIGNED_POLICY_ENVELOPE_INVALID");
        }

        var value = property.GetString() ?? string.Empty;
        if (value.Length < 4 || value.Length > ((maximumBytes + 2) / 3) * 4)
        {
            throw new SignedPolicyException("SIGNED_POLICY_BASE64_INVALID");
        }

        // Malformed text throws FormatException, which ParseAndVerify maps to its base64 code.
        var bytes = Convert.FromBase64String(value);
        if (bytes.Length > maximumBytes)
        {
            // Zeroed before the throw because no caller ever receives this array.
            CryptographicOperations.ZeroMemory(bytes);
            throw new SignedPolicyException("SIGNED_POLICY_BASE64_INVALID");
        }

        return bytes;
    }

    /// <summary>
    /// True only when the property exists, is a JSON string and matches exactly with case-sensitive
    /// comparison.
    /// </summary>
    private static bool StringEquals(JsonElement root, string name, string expected)
    {
        return root.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String
               && string.Equals(value.GetString(), expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Requires a real JSON boolean, so a missing member or the string "false" yields false.
    /// </summary>
    private static bool BooleanEquals(JsonElement root, string name, bool expected)
    {
        return root.TryGetProperty(name, out var value)
               && value.ValueKind is JsonValueKind.True or JsonValueKind.False
               && value.GetBoolean() == expected;
    }

    /// <summary>
    /// Allows 3 to 128 characters, limited to lowercase ASCII letters, digits, hyphen and
    /// underscore; null is rejected.
    /// </summary>
    private static bool IsSafeWorkstationId(string value)
    {
        return value is not null
               && value.Length is >= 3 and <= 128
               && value.All(static character =>
                   character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');
    }

    private static bool IsSemanticVersion(string value)
    {
        var parts = value?.Split('.') ?? [];
        return parts.Length == 3
               && parts.All(static part => part.Length is >= 1 and <= 5 && part.All(char.IsAsciiDigit))
               && Version.TryParse(value, out var parsed)
               && parsed.Build >= 0
               && parsed.Revision < 0;
    }
}

/// <summary>
/// The message is the same for every rejection. Code carries the specific reason, and the self-test
/// filters on it.
/// </summary>
internal sealed class SignedPolicyException(string code) : Exception("Signed workstation policy was rejected.")
{
    internal string Code { get; } = code;
}
