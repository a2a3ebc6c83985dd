/*
 * End-to-end printing tests. Each test builds a lease, serves it from a scripted in-process HTTP
 * handler, runs one worker step and then waits for the PDF that the local CUPS printer produces.
 * The binding passes the same printer name in both of its printer positions, so either kind of
 * lease lands in the same PDF folder. A test passes when the step returns true, the server records
 * exactly one completion reporting printed, and a non-empty PDF appears after the step started.
 */
using Microsoft.AspNetCore.DataProtection;

namespace JalvaRa.PrintAgent.Tests;

public sealed class PrintingTests
{
    /// <summary>
    /// An ephemeral provider keeps its keys in memory only, so receipts protected here cannot be
    /// read once the test process ends.
    /// </summary>
    private static readonly IDataProtector Protector = new EphemeralDataProtectionProvider().CreateProtector("tests");
    private readonly PairedPrintBinding binding = new(Guid.NewGuid(), Guid.NewGuid(), Cups.Printer, Guid.NewGuid(), null, Cups.Printer);

    [Fact]
    public async Task LabelLeaseIsPrintedByTheLabelPrinterAndCompleted()
    {
        using var identity = Agent.Identity();
        var lease = new PairedPrintLease("jalvara.paired-print-lease.v1", binding.Owner, binding.Account,
            Guid.NewGuid(), Guid.NewGuid(), identity.WorkstationId, binding.Printer, "order-1042", "png",
            Convert.ToBase64String(LocalPrinterTest.Label()), false, binding.Warehouse);
        // The job id is echoed back in the completion answer, so the worker sees its own job
        // confirmed.
        var server = new Server(lease, lease.JobId);
        var worker = new PairedPrintWorker(server.Transport(),
            new PairedPrintReceiptStore(Agent.Temp(), Protector), WindowsImagePrinter.Print);
        // Captured before the step so that AwaitPdf skips PDFs left from earlier runs; taken after
        // the step, it could be later than the new file and miss it.
        var since = DateTime.UtcNow;

        Assert.True(await worker.StepAsync(identity, binding));
        Assert.Equal([true], server.Printed);
        Cups.AwaitPdf(since);
    }

    [Fact]
    public async Task A4DocumentLeaseIsPrintedByTheDocumentPrinterAndCompleted()
    {
        using var identity = Agent.Identity();
        var lease = new PairedDocumentLease("jalvara.paired-document-lease.v1", binding.Owner, binding.Account,
            binding.Warehouse, Guid.NewGuid(), Guid.NewGuid(), identity.WorkstationId, "cdek_waybill", "mokka-1042",
            "a4", [Convert.ToBase64String(LocalDocumentTest.Page())]);
        var server = new Server(lease, lease.JobId);
        var worker = new PairedDocumentWorker(server.Transport(),
            new PairedDocumentReceiptStore(Agent.Temp(), Protector), WindowsDocumentPrinter.Print, WindowsImagePrinter.Print);
        var since = DateTime.UtcNow;

        Assert.True(await worker.StepAsync(identity, binding));
        Assert.Equal([true], server.Printed);
        Cups.AwaitPdf(since);
    }
}
