/*
 * Two self-checks for the lease parser, each returning true only when Parse behaves as expected.
 * Run round-trips a valid base-schema lease and compares the marking code byte for byte. RunOzon
 * starts from a valid Ozon field set held in a dictionary, then changes one field at a time and
 * expects each variant to be rejected. Byte buffers holding marking codes or serialized bodies are
 * zeroed in finally blocks.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace JalvaRa.Workstation.Agent.Services;

internal static class ChzVerificationLeaseContractSelfTest
{
    internal static bool RunOzon()
    {
        var now = DateTimeOffset.UtcNow;
        // The first 16 bytes are '0','1' followed by the gtin used below, as Parse requires; the
        // rest is filler that keeps the length within 20 to 512.
        var code = new byte[85];
        "0104610326350787"u8.CopyTo(code);
        code.AsSpan(16).Fill((byte)'A');
        var fields = new Dictionary<string, object>
        {
            ["schema"] = "jalvara.ozon-chz-agent-lease.v1",
            ["verificationId"] = Guid.NewGuid(),
            ["leaseToken"] = Guid.NewGuid(),
            ["legalEntityId"] = Guid.NewGuid(),
            ["scopeId"] = Guid.NewGuid(),
            ["marketplaceAccountId"] = Guid.NewGuid(),
            ["workstationId"] = "test-workstation",
            ["leaseExpiresAtUtc"] = now.AddMinutes(2),
            ["postingNumber"] = "123-456-1",
            ["sku"] = "3001",
            ["unitOrdinal"] = 2,
            ["assignmentRevision"] = 1,
            ["gtin"] = "04610326350787",
            ["markingCodeBase64"] = Convert.ToBase64String(code),
            ["markingCodeExposedToBrowser"] = false,
            ["markingCodePersistedByServer"] = false
        };
        try
        {
            // Serializes the dictionary as it is now, so each call sees the changes made before
            // it. Returns true when the outcome matches expectValid, and a successful parse must
            // also carry the expected Ozon values; exceptions of other types propagate.
            bool Ok(bool allowOzon, bool expectValid, bool duplicateOrdinal = false)
            {
                var body = JsonSerializer.SerializeToUtf8Bytes(fields);
                if (duplicateOrdinal)
                {
                    // Drops the closing brace and appends a second unitOrdinal, which Parse must
                    // reject as a repeated name.
                    var variant = System.Text.Encoding.UTF8.GetBytes(
                        System.Text.Encoding.UTF8.GetString(body)[..^1] +
                        ",\"unitOrdinal\":3}");
                    CryptographicOperations.ZeroMemory(body);
                    body = variant;
                }
                try
                {
                    using var lease = ChzVerificationLeaseContract.Parse(
                        body, "test-workstation", now, allowOzon);
                    return expectValid && lease.ExternalOrderId is null &&
                        lease.OzonUnit is { Ordinal: 2, AssignmentRevision: 1, Sku: "3001" };
                }
                catch (Exception ex) when (
                    ex is ChzVerificationWorkerException or JsonException or InvalidOperationException)
                {
                    return !expectValid;
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(body);
                }
            }
            // Valid with allowOzon, rejected without it, and rejected with the duplicated ordinal.
            if (!Ok(true, true) || !Ok(false, false) || !Ok(true, false, true))
                return false;
            // Each pair breaks one rule: a zero GUID, a path-like posting number, a sku with a
            // leading zero, an ordinal of 0, 1001 or a string, an expiry at now or an hour ahead,
            // or a gtin that differs from the code's prefix.
            foreach (var (key, wrong) in new (string, object)[]
            {
                ("scopeId", Guid.Empty), ("marketplaceAccountId", Guid.Empty),
                ("postingNumber", "../other"), ("sku", "03001"),
                ("unitOrdinal", 0), ("unitOrdinal", 1001), ("unitOrdinal", "2"),
                ("assignmentRevision", 0), ("leaseExpiresAtUtc", now),
                ("leaseExpiresAtUtc", now.AddHours(1)), ("workstationId", "other"),
                ("markingCodeExposedToBrowser", true), ("markingCodePersistedByServer", true),
                ("gtin", "04610326350000")
            })
            {
                // Restoring the value keeps each case to its own field; an early return leaves the
                // dictionary changed, but the finally block clears it.
                var saved = fields[key];
                fields[key] = wrong;
                if (!Ok(true, false)) return false;
                fields[key] = saved!;
            }
            // externalOrderId is forbidden in the Ozon schema and makes 17 properties. After it
            // and scopeId are removed, 15 remain, so both bodies must fail.
            fields["externalOrderId"] = "123";
            if (!Ok(true, false)) return false;
            fields.Remove("externalOrderId");
            fields.Remove("scopeId");
            return Ok(true, false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(code);
            fields.Clear();
        }
    }

    internal static bool Run()
    {
        // Same prefix and filler as RunOzon, with two bytes set to 0x1D so the comparison also
        // covers bytes that differ from the filler.
        var expectedCode = new byte[85];
        "0104610326350787"u8.CopyTo(expectedCode);
        expectedCode.AsSpan(16).Fill((byte)'A');
        expectedCode[30] = 0x1D;
        expectedCode[50] = 0x1D;
        byte[] body = null;
        try
        {
            var now = DateTimeOffset.UtcNow;
            var verificationId = Guid.NewGuid();
            // Exactly the 11 base-schema properties; Parse is then called with allowOzon left at
            // false.
            body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = "jalvara.chz-agent-lease.v1",
                verificationId,
                leaseToken = Guid.NewGuid(),
                workstationId = "fixed-workstation-1",
                leaseExpiresAtUtc = now.AddMinutes(2),
                legalEntityId = Guid.NewGuid(),
                externalOrderId = "5600000000",
                gtin = "04610326350787",
                markingCodeBase64 = Convert.ToBase64String(expectedCode),
                markingCodeExposedToBrowser = false,
                markingCodePersistedByServer = false
            });
            // A rejection here throws out of Run instead of returning false.
            using var lease = ChzVerificationLeaseContract.Parse(
                body, "fixed-workstation-1", now);
            var parsed = lease.CopyMarkingCode();
            try
            {
                // FixedTimeEquals also returns false when the lengths differ.
                return lease.VerificationId == verificationId &&
                    CryptographicOperations.FixedTimeEquals(expectedCode, parsed);
            }
            finally { CryptographicOperations.ZeroMemory(parsed); }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expectedCode);
            if (body is not null) CryptographicOperations.ZeroMemory(body);
        }
    }
}
