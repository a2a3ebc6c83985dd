/*
 * Runs one claim, print and acknowledge step for a paired printer binding, keeping a stored
 * receipt so an interrupted step is reported rather than printed twice. A pending receipt is
 * acknowledged first and blocks new claims. Otherwise a lease is claimed, recorded as uncertain,
 * printed through the media-aware or name-based callback, recorded with its outcome and
 * acknowledged.
 */
using System.Security.Cryptography;
using JalvaRa.Printing;
using JalvaRa.Shared.Devices;

namespace JalvaRa.PrintAgent;

internal sealed class PairedPrintWorker
{
    private readonly PairedPrintTransport transport;
    private readonly PairedPrintReceiptStore receipts;
    private readonly Action<string, byte[]> print;
    private readonly Action<PairedPrintBinding, byte[], PrintRasterMedia>? printByMedia;

    public PairedPrintWorker(PairedPrintTransport transport, PairedPrintReceiptStore receipts,
        Action<string, byte[]> print, Action<PairedPrintBinding, byte[], PrintRasterMedia>? printByMedia = null)
    {
        this.transport = transport;
        this.receipts = receipts;
        this.print = print;
        this.printByMedia = printByMedia;
    }

    /// <summary>
    /// Returns false only when no receipt is pending and no lease is offered.
    /// </summary>
    internal async Task<bool> StepAsync(PairedDeviceToken identity, PairedPrintBinding binding, CancellationToken ct = default)
    {
        async Task Acknowledge(PairedPrintReceipt value)
        {
            try
            {
                await transport.CompleteAsync(identity, binding, value.Lease, value.Printed,
                    value.Retryable, value.SafeCode, ct);
            }
            catch (PrintAgentProtocolException exception)
                when (exception.ErrorCode == "PAIRED_PRINT_LEASE_SUPERSEDED")
            {
                // A superseded lease is recorded and not rethrown; any other transport failure
                // propagates and leaves the receipt for a later step to resend.
                receipts.Save(value with { State = "superseded" });
                return;
            }
            receipts.Save(value with { State = "acknowledged" });
        }
        var existing = receipts.Read();
        if (existing != null)
        {
            await Acknowledge(existing);
            return true;
        }
        var lease = await transport.ClaimAsync(identity, binding, ct);
        if (lease == null) return false;
        var receipt = new PairedPrintReceipt(lease, "uncertain", false, false,
            "PRINT_OUTCOME_UNCERTAIN");
        // Saved before decoding and printing, so a crash or a bad Base64 payload leaves an
        // unprinted, non-retryable uncertain outcome for the next step.
        receipts.Save(receipt);
        var bytes = Convert.FromBase64String(lease.Payload);
        try
        {
            if (lease.ArtifactKind == "ozon_package_label" && printByMedia != null
                && PrintRasterMedia.FromPng(bytes, 203) is { } inspected)
                printByMedia(binding, bytes, inspected);
            else if (printByMedia != null && lease.WidthMm == 40 && lease.HeightMm == 30)
                printByMedia(binding, bytes, new PrintRasterMedia(40, 30, false));
            else print(binding.Printer, bytes);
            receipt = receipt with { State = "completed", Printed = true, SafeCode = null };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A print failure is reported as not printed and not retryable, keeping the uncertain
            // code.
            receipt = receipt with { State = "completed", Printed = false,
                Retryable = false, SafeCode = "PRINT_OUTCOME_UNCERTAIN" };
        }
        finally
        {
            // Payload bytes are wiped whether printing succeeded or threw.
            CryptographicOperations.ZeroMemory(bytes);
        }
        receipts.Save(receipt);
        await Acknowledge(receipt);
        return true;
    }
}
