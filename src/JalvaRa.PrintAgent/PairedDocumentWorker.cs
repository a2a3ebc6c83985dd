/*
 * Runs one step of the paired document loop: report any outcome still unacknowledged, otherwise
 * claim one document, print it and report how printing ended. An uncertain record is saved before
 * printing and a completed one after; the outcome is then sent through the transport and recorded
 * as acknowledged, so after a crash the newest record states what can still be said about the
 * print.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalvaRa.Printing;
using JalvaRa.Shared.Devices;

namespace JalvaRa.PrintAgent;

/// <summary>Paired A4 document worker. A printer without receipts is safely uncertain after crash.</summary>
sealed class PairedDocumentWorker
{
    PairedPrintTransport transport;
    PairedDocumentReceiptStore receipts;
    Action<string, IReadOnlyList<byte[]>> print;
    Action<string, byte[], float, float> printThermal;
    public PairedDocumentWorker(PairedPrintTransport transport,
        PairedDocumentReceiptStore receipts,
        Action<string, IReadOnlyList<byte[]>> print,
        Action<string, byte[], float, float> printThermal = null)
    {
        this.transport = transport; this.receipts = receipts; this.print = print;
        this.printThermal = printThermal;
    }
    internal async Task<bool> StepAsync(PairedDeviceToken identity, PairedPrintBinding binding,
        CancellationToken ct = default)
    {
        // A pending record is reported before new work is claimed; true means the step did work,
        // false that no document was available.
        PairedDocumentReceipt recovered = receipts.Read();
        if (recovered != null) { await Acknowledge(recovered); return true; }
        PairedDocumentLease lease = await transport.ClaimDocumentAsync(identity, binding, ct);
        if (lease == null) return false;
        // The uncertain record is protected and flushed before the encoded
        // pages are printed. After this point a lost response or process
        // kill is settled safely without a printer receipt.
        var claimed = new PairedDocumentReceipt(lease, "uncertain", false, false,
            "PRINT_OUTCOME_UNCERTAIN");
        receipts.Save(claimed);
        // A malformed page throws here, before the try, leaving the uncertain record for the next
        // step to report.
        byte[][] encoded = Array.ConvertAll(lease.Pages, Convert.FromBase64String);
        try
        {
            if (lease.Media == "thermal")
            {
                // Thermal media prints only the first page; an unusable image or no thermal
                // printer goes through the catch below.
                if (PrintRasterMedia.FromPng(encoded[0], 200) is not { Office: false } media
                    || printThermal == null)
                    throw new InvalidOperationException("THERMAL_PRINTER_UNAVAILABLE");
                printThermal(binding.Printer, encoded[0], media.WidthMm,
                    media.HeightMm);
            } else print(binding.DocumentPrinter, encoded);
            claimed = claimed with
            { State = "completed", Printed = true, SafeCode = null };
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure other than OutOfMemoryException is reported as not printed, not
            // retryable and uncertain.
            claimed = claimed with
            {
                State = "completed",
                Printed = false,
                Retryable = false,
                SafeCode = "PRINT_OUTCOME_UNCERTAIN"
            };
        }
        finally { foreach (byte[] page in encoded)
            CryptographicOperations.ZeroMemory(page); }
        receipts.Save(claimed);
        await Acknowledge(claimed);
        return true;
        async Task Acknowledge(PairedDocumentReceipt value)
        {
            // The acknowledged record is saved only after the transport call returns, so if the
            // call throws, the next step reads this record again and re-sends it.
            await transport.CompleteDocumentAsync(identity, binding,
                value.Lease with { Pages = Array.Empty<string>() }, value.Printed,
                value.Retryable, value.SafeCode, ct);
            receipts.Save(value with { State = "acknowledged" });
        }
    }
}
