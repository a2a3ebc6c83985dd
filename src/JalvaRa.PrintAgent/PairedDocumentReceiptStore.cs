/*
 * Stores each print claim and its outcome as a data-protected JSON record, one new file per save,
 * and reads back the newest record to learn whether an outcome still has to be reported. Save
 * names every file with a strictly increasing 19-digit ticket, so ordinal name order matches save
 * order and Read needs no index. Both paths reject a relative directory or any reparse point on
 * its path, and both wipe their plaintext and protected buffers after use.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace JalvaRa.PrintAgent;

/// <summary>
/// Durable encrypted pair of document claim and delivery outcome. A protected
/// write-through pending record is saved before printing. If printing raises
/// even OutOfMemoryException after completion may have been sent, the pending
/// protected receipt is kept and retried. Process death uses the same receipt;
/// the legacy protocol has no printer receipt/correlation ID.
/// </summary>
sealed class PairedDocumentReceiptStore
{
    string directory;
    IDataProtector protector;
    public PairedDocumentReceiptStore(string directory, IDataProtector protector)
    { this.directory = directory; this.protector = protector; }
    internal PairedDocumentReceipt Read()
    {
        ValidateDirectory();
        if (!Directory.Exists(directory)) return null;
        // The ordinal-greatest name is the latest save because the ticket is zero-padded to 19
        // digits; e.g. ticket …0101 sorts above …0100.
        FileInfo file = new DirectoryInfo(directory).EnumerateFiles("document-receipt-*.bin")
            .OrderByDescending(item => item.Name, StringComparer.Ordinal).FirstOrDefault();
        if (file == null) return null;
        long length = file.Length;
        if (length <= 0 || length > 16384 || (file.Attributes & FileAttributes.ReparsePoint) != 0) throw Failure();

        byte[] protectedPayload = File.ReadAllBytes(file.FullName);
        byte[] payload = null;
        try
        {
            payload = protector.Unprotect(protectedPayload);
            var value = JsonSerializer.Deserialize<PairedDocumentReceipt>(payload) ?? throw Failure();
            // Rejects any record Save could not have produced: Pages are always emptied, a printed
            // outcome is never retryable, and an uncertain record carries only the uncertain code.
            if (value.State != "uncertain" && value.State != "completed" && value.State != "acknowledged"
                || value.Lease is null || value.Lease.Pages is not { Length: 0 }
                || value.Printed && value.Retryable
                || value.State == "uncertain" && (value.Printed || value.Retryable || value.SafeCode is not "PRINT_OUTCOME_UNCERTAIN"))
                throw Failure();
            return value.State == "acknowledged" ? null : value;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedPayload);
            if (payload != null) CryptographicOperations.ZeroMemory(payload);
        }
    }
    internal void Save(PairedDocumentReceipt receipt)
    {
        ValidateDirectory();
        Directory.CreateDirectory(directory);
        // Pages are stripped so document content is not written; only lease metadata and the
        // outcome are kept.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(receipt with
        {
            Lease = receipt.Lease with { Pages = Array.Empty<string>() }
        });
        byte[] protectedPayload = null;
        try
        {
            protectedPayload = protector.Protect(payload);
            long previous = new DirectoryInfo(directory).EnumerateFiles("document-receipt-*.bin")
                .Select(file => file.Name.Length > 36
                    && long.TryParse(file.Name.AsSpan(17, 19), out long written) ? written : 0)
                .DefaultIfEmpty(0).Max();
            // Using previous + 1 keeps tickets rising when the clock moves back; e.g. previous 500
            // with the clock at 400 gives 501. checked throws instead of wrapping.
            long ticket = Math.Max(DateTime.UtcNow.Ticks, checked(previous + 1));
            string path = Path.Combine(directory,
                $"document-receipt-{ticket:D19}-{Guid.NewGuid():N}.bin");
            // CreateNew with a random suffix never overwrites a file; WriteThrough and the disk
            // flush make the record durable before Save returns.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough);
            stream.Write(protectedPayload);
            stream.Flush(flushToDisk: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            if (protectedPayload != null) CryptographicOperations.ZeroMemory(protectedPayload);
        }
    }
    void ValidateDirectory()
    {
        if (!Path.IsPathFullyQualified(directory)) throw Failure();
        // Walks up to the root, so a link or junction at any existing level rejects the store.
        for (DirectoryInfo info = new(directory); info != null; info = info.Parent)
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0) throw Failure();
    }
    static PrintAgentProtocolException Failure() =>
        new("PAIRED_DOCUMENT_RECEIPT_REJECTED");
}
