/*
 * Runs the paired A4 document print path end to end against an in-process fake server and returns
 * how many checks passed. RunAsync builds a random device identity and a printer binding, then
 * checks settings persistence, lease claiming, lease validation and the worker's
 * print-then-complete cycle. All HTTP goes through PairedPrintTransport to the nested Server
 * handler, whose Lease, Status and FailCompletion are changed between steps. Order matters: the
 * retry step depends on the receipt the failing step left behind. Any failed check throws through
 * Require.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace JalvaRa.PrintAgent;

internal static class PairedDocumentSelfTest
{
    internal static async Task<int> RunAsync(string directory, IDataProtector protector)
    {
        var checks = 0;
        var key = RandomNumberGenerator.GetBytes(32);
        using var identity = new Shared.Devices.PairedDeviceToken(Guid.NewGuid(), Guid.NewGuid(), key);
        // The local copy of the random key is cleared once it has been passed to the token
        // constructor.
        CryptographicOperations.ZeroMemory(key);
        var binding = new PairedPrintBinding(
            Guid.NewGuid(),
            Guid.NewGuid(),
            "Synthetic label printer",
            Guid.NewGuid(),
            "Synthetic queue",
            "Synthetic A4 printer");
        var page = LocalDocumentTest.Page();
        Require(A4PageValidator.IsValid(page));
        checks++;
        // A 64-byte blank buffer must fail page validation, so the validator is shown to reject as
        // well as accept.
        Require(!A4PageValidator.IsValid(new byte[64]));
        checks++;
        var lease = new PairedDocumentLease(
            DocumentSchema,
            binding.Owner,
            binding.Account,
            binding.Warehouse,
            Guid.NewGuid(),
            Guid.NewGuid(),
            identity.WorkstationId,
            DocumentKind,
            "mokka-1042",
            Media,
            [Convert.ToBase64String(page)]);
        using var server = new Server(lease);
        // Passing false means disposing the client leaves the handler to its own using;
        // BaseAddress only shapes request URIs, because Server answers every request without a
        // network.
        using var http = new HttpClient(server, false)
        {
            BaseAddress = Shared.Devices.VelrinixServerAddresses.Primary
        };
        var transport = new PairedPrintTransport(http);
        var settingsPath = Path.Combine(directory, "document-settings", "paired-settings.json");
        // A binding with no document printer must be written under the v1 schema and read back
        // with a null DocumentPrinter. With a document printer, the next save must use v2 and
        // round-trip to an equal record.
        PairedPrintSettingsWriter.Save(settingsPath, binding with { DocumentPrinter = null });
        Require(File.ReadAllText(settingsPath).Contains("paired-print-settings.v1", StringComparison.Ordinal) &&
                PairedPrintEntryPoint.ReadBinding(settingsPath).DocumentPrinter is null);
        checks++;
        PairedPrintSettingsWriter.Save(settingsPath, binding);
        Require(File.ReadAllText(settingsPath).Contains("paired-print-settings.v2", StringComparison.Ordinal) &&
                PairedPrintEntryPoint.ReadBinding(settingsPath) == binding);
        checks++;
        // A document printer equal to the label printer must be refused when saving.
        Require(Refused(() => PairedPrintSettingsWriter.Save(
            settingsPath,
            binding with { DocumentPrinter = binding.Printer })));
        checks++;
        // A hand-written v1 file that carries a documentPrinter is refused. The v2 file below that
        // lacks one is refused too, so the schema version and the presence of a document printer
        // must agree.
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(new
        {
            schema = "jalvara.paired-print-settings.v1",
            enabled = true,
            owner = binding.Owner,
            account = binding.Account,
            warehouse = binding.Warehouse,
            printer = binding.Printer,
            queuePrinter = binding.QueuePrinter,
            documentPrinter = "X"
        }));
        Require(Refused(() => PairedPrintEntryPoint.ReadBinding(settingsPath)));
        checks++;
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(new
        {
            schema = "jalvara.paired-print-settings.v2",
            enabled = true,
            owner = binding.Owner,
            account = binding.Account,
            warehouse = binding.Warehouse,
            printer = binding.Printer,
            queuePrinter = binding.QueuePrinter
        }));
        Require(Refused(() => PairedPrintEntryPoint.ReadBinding(settingsPath)));
        checks++;
        var claimed = await transport.ClaimDocumentAsync(identity, binding);
        // The claim must return the served job and send the document-a4-v1 protocol header, which
        // Server records.
        Require(claimed?.JobId == lease.JobId && server.LastProtocol == "document-a4-v1");
        checks++;
        // 204 means no job is waiting, so the claim yields null. 404 must surface as the
        // unsupported error code rather than as an empty result.
        server.Status = HttpStatusCode.NoContent;
        Require(await transport.ClaimDocumentAsync(identity, binding) is null);
        checks++;
        server.Status = HttpStatusCode.NotFound;
        Require(await Code(() => transport.ClaimDocumentAsync(identity, binding)) == "PAIRED_DOCUMENTS_UNSUPPORTED");
        checks++;
        server.Status = HttpStatusCode.OK;
        // Each variant breaks exactly one rule: scope (owner, account, warehouse, workstation),
        // kind, media, reference text, page count or content, or lease schema. Every one must be
        // rejected with either the scope code or the invalid code.
        var variants = new[]
        {
            lease with { Owner = Guid.NewGuid() },
            lease with { Account = Guid.NewGuid() },
            lease with { Warehouse = Guid.NewGuid() },
            lease with { Workstation = "other" },
            lease with { DocumentKind = "ozon_package_label" },
            lease with { Media = "label" },
            lease with { OrderReference = "a b" },
            lease with { Pages = [] },
            lease with { Pages = ["not-base64"] },
            lease with { Pages = [Convert.ToBase64String(new byte[64])] },
            lease with { Pages = Enumerable.Repeat(Convert.ToBase64String(page), 5).ToArray() },
            lease with { Schema = "jalvara.paired-print-lease.v1" }
        };
        foreach (var variant in variants)
        {
            server.Lease = variant;
            Require(await Code(() => transport.ClaimDocumentAsync(identity, binding)) is
                "PAIRED_DOCUMENT_LEASE_SCOPE_REJECTED" or "PAIRED_DOCUMENT_LEASE_INVALID");
            checks++;
        }
        server.Lease = lease;
        // A binding without a document printer must not accept an A4 lease.
        var thermalOnlyBinding = binding with { DocumentPrinter = null };
        Require(await Code(() => transport.ClaimDocumentAsync(identity, thermalOnlyBinding)) ==
            "PAIRED_DOCUMENT_LEASE_INVALID");
        checks++;
        // A blank PNG offered as thermal media is accepted by the thermal-only binding, so that
        // binding can still take label-sized documents.
        using var pixels = new Bitmap(315, 472);
        using var png = new MemoryStream();
        pixels.Save(png, ImageFormat.Png);
        server.Lease = lease with
        {
            Media = "thermal",
            Pages = [Convert.ToBase64String(png.ToArray())]
        };
        Require((await transport.ClaimDocumentAsync(identity, thermalOnlyBinding))?.Media == "thermal");
        checks++;
        server.Lease = lease;
        var store = new PairedDocumentReceiptStore(
            Path.Combine(directory, "document-receipts"),
            protector);
        // The print callback reads the store while printing. It requires an "uncertain" receipt,
        // which proves the receipt is persisted before the spooler is called.
        var printed = new List<(string Printer, int Pages)>();
        var worker = new PairedDocumentWorker(
            transport,
            store,
            (printer, pages) =>
            {
                var receipt = store.Read();
                Require(receipt is { State: "uncertain" });
                printed.Add((printer, pages.Count));
            });
        // One step must print one page on the A4 printer, report one successful completion and
        // then clear the receipt.
        Require(await worker.StepAsync(identity, binding) &&
                printed is [("Synthetic A4 printer", 1)] &&
                server.Completions == 1 &&
                server.LastCompletionPrinted &&
                store.Read() is null);
        checks++;
        // Receipt files must not hold page payloads; the check looks for the base64 text that
        // begins PNG data.
        Require(Directory.GetFiles(Path.Combine(directory, "document-receipts"))
            .All(file => !File.ReadAllText(file).Contains("iVBOR", StringComparison.Ordinal)));
        checks++;
        // Both the spooler and the completion call fail here. AttemptAsync must report failure,
        // and the store must keep a completed-but-unprinted receipt marked PRINT_OUTCOME_UNCERTAIN
        // for the next run.
        server.FailCompletion = true;
        var failing = new PairedDocumentWorker(
            transport,
            store,
            (_, _) => throw new InvalidOperationException("synthetic spooler fault"));
        Require(!await PairedPrintRecovery.AttemptAsync(() => failing.StepAsync(
            identity,
            binding)) &&
            store.Read() is { State: "completed", Printed: false, SafeCode: "PRINT_OUTCOME_UNCERTAIN" });
        checks++;
        server.FailCompletion = false;
        // A fresh worker over the same store must resend the pending completion without claiming a
        // new job or printing again. The claim count stays the same, printed stays at one entry,
        // the completion reports printed=false and the receipt is cleared.
        var beforeRetry = server.Claims;
        var restarted = new PairedDocumentWorker(transport, store, (_, _) => printed.Add((Printer: "again", Pages: 0)));
        Require(await restarted.StepAsync(identity, binding) &&
            server.Claims == beforeRetry && printed.Count == 1 && !server.LastCompletionPrinted && store.Read() is null);
        checks++;
        // A new JobId makes this a separate job, so the leftover state from the earlier steps
        // cannot satisfy the check.
        server.Lease = lease with
        {
            JobId = Guid.NewGuid(),
            Media = "thermal",
            Pages = [Convert.ToBase64String(png.ToArray())]
        };
        var thermalSent = false;
        // The office callback throws, so thermal media can only succeed through the four-argument
        // thermal callback. That callback must target the label printer at 40 by 60 while the
        // receipt is still "uncertain".
        var thermal = new PairedDocumentWorker(
            transport,
            store,
            (_, _) => throw new InvalidOperationException("Unexpected office print"),
            (printer, _, width, height) =>
            {
                thermalSent = printer == binding.Printer && width == 40 && height == 60 &&
                    store.Read() is { State: "uncertain" };
            });
        Require(await thermal.StepAsync(identity, thermalOnlyBinding) && thermalSent &&
            server.LastCompletionPrinted && store.Read() is null);
        checks++;
        return checks;
    }
    private const string DocumentSchema = "jalvara.paired-document-lease.v1";
    private const string DocumentKind = "cdek_waybill";
    private const string Media = "a4";
    /// <summary>
    /// A fake HTTP endpoint serving one claim route and one completion route. It counts calls and
    /// exposes the last protocol header and the last completion outcome to the test.
    /// </summary>
    private sealed class Server(PairedDocumentLease lease) : HttpMessageHandler
    {
        internal PairedDocumentLease Lease { get; set; } = lease;
        internal HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        internal bool FailCompletion { get; set; }
        internal int Claims { get; private set; }
        internal int Completions { get; private set; }
        internal bool LastCompletionPrinted { get; private set; }
        internal string? LastProtocol { get; private set; }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Single throws unless exactly one protocol header is present, so every request the
            // transport sends must carry it.
            LastProtocol = request.Headers.GetValues("X-VELRINIX-Print-Protocol").Single();
            if (request.RequestUri!.AbsolutePath == "/api/v1/devices/print/documents/complete")
            {
                // The exception is thrown before the body is read, so a failed completion does not
                // increase Completions.
                if (FailCompletion) throw new HttpRequestException("SYNTHETIC_DISCONNECTION");
                using var completionDocument = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct));
                Completions++;
                LastCompletionPrinted = completionDocument.RootElement
                    .GetProperty("printed").GetBoolean();
                // Mirrors the outcome the real server reports: printed gives Printed, otherwise
                // retryable chooses RetryPending or Failed.
                var state = LastCompletionPrinted
                    ? "Printed"
                    : completionDocument.RootElement.GetProperty("retryable").GetBoolean()
                        ? "RetryPending"
                        : "Failed";
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = JsonContent.Create(new
                    {
                        schema = "jalvara.paired-document-completion.v1",
                        jobId = Lease.JobId,
                        state
                    })
                };
            }
            // Any path other than the two known routes fails the self-test.
            Require(request.RequestUri.AbsolutePath == "/api/v1/devices/print/documents/claim");
            // Claims is counted even when a non-OK status is returned, so the retry check sees
            // every claim attempt.
            Claims++;
            if (Status != HttpStatusCode.OK) return new HttpResponseMessage(Status);
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(Lease)
            };
        }
    }
    /// <summary>
    /// Returns true only for PrintAgentConfigurationException. Success returns false, and any other
    /// exception propagates and aborts the run.
    /// </summary>
    private static bool Refused(Action action)
    {
        try
        {
            action();
            return false;
        }
        catch (PrintAgentConfigurationException)
        {
            return true;
        }
    }
    /// <summary>
    /// Returns the protocol error code, or null if the call completes. Exceptions of other types
    /// are not caught.
    /// </summary>
    private static async Task<string?> Code(Func<Task> action)
    {
        try
        {
            await action();
            return null;
        }
        catch (PrintAgentProtocolException error)
        {
            return error.ErrorCode;
        }
    }
    /// <summary>
    /// CallerLineNumber fills in the position of the calling check, so the failure message
    /// identifies which Require failed.
    /// </summary>
    private static void Require(bool value, [CallerLineNumber] int line = 0)
    {
        if (!value) throw new InvalidOperationException("PAIRED_DOCUMENT_SELF_TEST_FAILED:" + line);
    }
}
