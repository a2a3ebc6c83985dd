/*
 * Stores print receipts as data-protected JSON files in one directory and reads back only the
 * newest one. Each Save writes a new file whose name starts with a 19-digit tick count above any
 * existing one, so Read can find the latest by sorting names. Read throws on empty, oversized,
 * reparse-point or inconsistent receipts, and returns null when there is no file or the newest
 * receipt is acknowledged or superseded. Both paths check the directory chain first and wipe their
 * plaintext and ciphertext buffers in finally blocks.
 */
using Microsoft.AspNetCore.DataProtection;
using System.Text.Json;

namespace JalvaRa.PrintAgent;

internal sealed record PairedPrintReceipt(PairedPrintLease Lease, string State, bool Printed, bool Retryable, string SafeCode)
{
    /// <summary>
    /// Returns a fixed marker, so string formatting and logging never show the lease or codes.
    /// </summary>
    public override string ToString() => "[PROTECTED PRINT RECEIPT]";
}

internal sealed class PairedPrintReceiptStore(string directory, IDataProtector protector)
{
    internal PairedPrintReceipt? Read()
    {
        ValidateDirectory();
        if (!Directory.Exists(directory)) return null;
        // Zero-padded fixed-width tick prefixes make ordinal name order match write order, so the
        // first item in descending order is the latest save.
        var file = new DirectoryInfo(directory).EnumerateFiles("receipt-*.bin")
            .OrderByDescending(item => item.Name, StringComparer.Ordinal).FirstOrDefault();
        if (file is null) return null;
        // The 1 to 16384 byte bound is checked here and again on the open stream, because the file
        // can change between the two checks.
        if (file.Length is <= 0 or > 16384 || (file.Attributes & FileAttributes.ReparsePoint) != 0) throw Failure();
        using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is <= 0 or > 16384) throw Failure();
        var bytes = new byte[checked((int)stream.Length)];
        byte[]? payload = null;
        try
        {
            stream.ReadExactly(bytes);
            payload = protector.Unprotect(bytes);
            var receipt = JsonSerializer.Deserialize<PairedPrintReceipt>(payload) ?? throw Failure();
            // Printed and Retryable may not both be true, and an uncertain receipt must have
            // neither set and carry PRINT_OUTCOME_UNCERTAIN as its safe code.
            if (receipt.State is not ("uncertain" or "completed" or "acknowledged" or "superseded")
                || receipt.Lease is null || receipt.Lease.Payload != "" || receipt.Printed && receipt.Retryable
                || receipt.Lease.MarkingCodeIncluded
                || receipt.State == "uncertain" && (receipt.Printed || receipt.Retryable || receipt.SafeCode != "PRINT_OUTCOME_UNCERTAIN"))
                throw Failure();
            // Acknowledged and superseded receipts are reported the same as no receipt at all.
            return receipt.State is "acknowledged" or "superseded" ? null : receipt;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            if (payload is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
        }
    }

    internal void Save(PairedPrintReceipt receipt)
    {
        ValidateDirectory();
        Directory.CreateDirectory(directory);
        // The lease payload is blanked before serialization, so print content is never written to
        // disk.
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(receipt with
        {
            Lease = receipt.Lease with { Payload = "" }
        });
        byte[]? ciphertext = null;
        try
        {
            ciphertext = protector.Protect(plaintext);
            var latest = new DirectoryInfo(directory).EnumerateFiles("receipt-*.bin")
                .Select(file => file.Name.Length > 27 && long.TryParse(file.Name.AsSpan(8, 19), out var ticks) ? ticks : 0)
                .DefaultIfEmpty().Max();
            // If the clock reads below the latest saved ticks, the name uses latest + 1, which
            // keeps names strictly increasing.
            var ticksName = Math.Max(DateTime.UtcNow.Ticks, checked(latest + 1));
            var path = Path.Combine(directory, $"receipt-{ticksName:D19}-{Guid.NewGuid():N}.bin");
            // CreateNew fails rather than overwrite, and WriteThrough with Flush(true) pushes the
            // bytes to disk before returning.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
            stream.Write(ciphertext);
            stream.Flush(true);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
            if (ciphertext is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(ciphertext);
        }
    }

    private void ValidateDirectory()
    {
        if (!Path.IsPathFullyQualified(directory)) throw Failure();
        // Walks from the directory up to the root and throws if any existing ancestor is a reparse
        // point.
        for (var item = new DirectoryInfo(directory); item is not null; item = item.Parent)
        {
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0) throw Failure();
        }
    }

    private static PrintAgentProtocolException Failure() => new("PAIRED_PRINT_RECEIPT_REJECTED");
}
