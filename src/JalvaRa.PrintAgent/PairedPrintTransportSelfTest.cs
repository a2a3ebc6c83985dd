using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalvaRa.Printing;
using JalvaRa.Shared.Devices;
using Microsoft.AspNetCore.DataProtection;

namespace JalvaRa.PrintAgent;

/// <summary>Detached hostile tests for the outbound claim transport; no product sticker is printed.</summary>
internal static class PairedPrintTransportSelfTest
{
    internal static async Task<object> RunAsync()
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        using var identity = new PairedDeviceToken(Guid.NewGuid(), Guid.NewGuid(), secret);
        CryptographicOperations.ZeroMemory(secret);
        var binding = new PairedPrintBinding(
            Guid.NewGuid(), Guid.NewGuid(), "Synthetic no printer", Guid.NewGuid());
        using var raster = new Bitmap(200, 200);
        using var encoded = new MemoryStream();
        raster.Save(encoded, ImageFormat.Png);
        var lease = new PairedPrintLease(
            "jalvara.paired-print-lease.v1", binding.Owner, binding.Account,
            Guid.NewGuid(), Guid.NewGuid(), identity.WorkstationId, binding.Printer,
            "synthetic-order", "png", Convert.ToBase64String(encoded.ToArray()), false,
            binding.Warehouse, "order_sticker");
        using var scripted = new Scripted(identity, lease);
        using var client = new HttpClient(scripted, disposeHandler: false) { BaseAddress = VelrinixServerAddresses.Primary };
        var transport = new PairedPrintTransport(client);
        var checks = await PairedPrintWakeSelfTest.RunAsync();
        var queueSecondAccount = Guid.NewGuid();
        var queueSecondWarehouse = Guid.NewGuid();
        var erpWarehouseId = Guid.NewGuid();
        var configuration = new PrintConfiguration(
            "jalvara.paired-print-configuration.v1", true, binding.Printer,
            [
                new(binding.Owner, "owner", binding.Account, "WB", binding.Warehouse,
                    "warehouse", erpWarehouseId),
                new(binding.Owner, "owner", queueSecondAccount, "Ozon",
                    queueSecondWarehouse, "warehouse", erpWarehouseId),
                new(Guid.NewGuid(), "other owner",
                    Guid.NewGuid(), "other", binding.Warehouse,
                    "warehouse", erpWarehouseId),
                new(binding.Owner, "owner", Guid.NewGuid(), "other",
                    Guid.NewGuid(), "other warehouse", Guid.NewGuid())
            ]);
        var bindings = PairedPrintEntryPoint.SelectBindings(binding, configuration);
        Require(bindings.Length == 3 && bindings.Select(b => b.Account).ToHashSet().SetEquals(
            new HashSet<Guid> { binding.Account, queueSecondAccount, configuration.Bindings[3].AccountId }) &&
            bindings.All(b => b.Printer == binding.Printer && b.Owner == binding.Owner) &&
            bindings.Single(b => b.Account == queueSecondAccount).Warehouse == queueSecondWarehouse &&
            bindings.Single(b => b.Account == binding.Account).Warehouse == binding.Warehouse);
        checks++;
        var missingErp = configuration with
        {
            Bindings = configuration.Bindings.Select(b => b with { ErpWarehouseId = null }).ToArray()
        };
        Require(PairedPrintEntryPoint.SelectBindings(binding, missingErp).SequenceEqual([binding]));
        checks++;
        var malformed = configuration with { Bindings = [configuration.Bindings[0] with { ErpWarehouseId = Guid.Empty }] };
        Require(await Rejected(() => Task.FromResult(PairedPrintEntryPoint.SelectBindings(binding, malformed))));
        checks++;
        var duplicateAccount = configuration with
        {
            Bindings = [..configuration.Bindings,
                new PrintBindingChoice(binding.Owner, "owner", binding.Account, "WB", Guid.NewGuid(),
                    "same ERP", erpWarehouseId)]
        };
        Require(PairedPrintEntryPoint.SelectBindings(binding, duplicateAccount).Length == 4);
        checks++;
        Require(await Rejected(() => Task.FromResult(PairedPrintEntryPoint.SelectBindings(
            binding, configuration with { QueuePrinter = "other" }))));
        checks++;
        Require(PairedPrintEntryPoint.SelectBindings(binding,
            configuration with { Bindings = configuration.Bindings.Skip(1).ToArray() }).Length == 2);
        checks++;
        Require(await Rejected(() => Task.FromResult(PairedPrintEntryPoint.SelectBindings(
            binding, configuration with { Bindings = [configuration.Bindings[2]] }))));
        checks++;

        Require((await transport.ClaimAsync(identity, binding)) is { JobId: var claimed } && claimed == lease.JobId);
        checks++;
        var mismatches = new[]
        {
            lease with { Owner = Guid.NewGuid() },
            lease with { Warehouse = Guid.NewGuid() },
            lease with { Account = Guid.NewGuid() },
            lease with { Workstation = "other" },
            lease with { Printer = "other" },
            lease with { Schema = "jalvara.print-agent-lease.v1" },
            lease with { MarkingCodeIncluded = true },
            lease with { Payload = "not-base64" },
            lease with { Format = "svg" },
            lease with { JobId = Guid.Empty }
        };
        foreach (var response in mismatches)
        {
            scripted.Lease = response;
            Require(await Rejected(() => transport.ClaimAsync(identity, binding)));
            checks++;
        }
        scripted.Lease = lease;
        var supplyLease = lease with
        {
            Order = null,
            ArtifactKind = "supply_qr",
            SupplyId = "SYNTHETIC-SUPPLY",
            ArtifactScopeId = "SYNTHETIC-SUPPLY"
        };
        scripted.Lease = supplyLease;
        Require((await transport.ClaimAsync(identity, binding))?.ArtifactKind == "supply_qr");
        checks++;
        scripted.Lease = supplyLease with
        {
            ArtifactKind = "cargo_place_qr",
            ArtifactScopeId = "SYNTHETIC-CARGO"
        };
        Require((await transport.ClaimAsync(identity, binding))?.ArtifactKind == "cargo_place_qr");
        checks++;
        foreach (var response in new[]
        {
            supplyLease with { ArtifactScopeId = "OTHER" },
            supplyLease with { Order = "unexpected-order" },
            supplyLease with { ArtifactKind = "unknown" }
        })
        {
            scripted.Lease = response;
            Require(await Rejected(() => transport.ClaimAsync(identity, binding)));
            checks++;
        }
        scripted.Lease = lease;
        await transport.CompleteAsync(identity, binding, lease, true, false);
        Require(scripted.Completions == 1);
        checks++;
        var ozon = lease with
        {
            Order = null,
            ArtifactKind = "ozon_package_label",
            PostingNumber = "900-1-1", PackageId = "box-1", AssemblyId = Guid.NewGuid()
        };
        scripted.Lease = ozon;
        Require((await transport.ClaimAsync(identity, binding))?.PostingNumber == "900-1-1");
        checks++;
        await transport.CompleteAsync(identity, binding, ozon, true, false);
        Require(scripted.LastCompletionPath == "/api/v1/devices/print/jobs/ozon/complete");
        checks++;
        foreach (var response in new[]
                 {
                     ozon with { Order = "fake-wb-id" },
                     ozon with { AssemblyId = Guid.Empty },
                     ozon with { PostingNumber = "" },
                     ozon with { SupplyId = "other" },
                     lease with { PostingNumber = "900-1-1" }
                 })
        {
            scripted.Lease = response;
            Require(await Rejected(() => transport.ClaimAsync(identity, binding)));
            checks++;
        }
        scripted.Lease = lease;
        scripted.Completions = 1;
        Require(await Rejected(() => transport.CompleteAsync(identity, binding, lease with { Owner = Guid.NewGuid() }, true, false)) &&
            scripted.Completions == 1);
        checks++;
        scripted.WrongCompletion = true;
        Require(await Rejected(() => transport.CompleteAsync(identity, binding, lease, true, false)));
        checks++;
        scripted.Status = HttpStatusCode.Forbidden;
        Require(await Rejected(() => transport.ClaimAsync(identity, binding)));
        checks++;
        scripted.Status = HttpStatusCode.NoContent;
        Require(await transport.ClaimAsync(identity, binding) is null);
        checks++;
        var calls = scripted.Calls;
        using var wrongClient = new HttpClient(scripted, disposeHandler: false)
        {
            BaseAddress = new Uri("https://other.test.invalid/")
        };
        Require(await Rejected(() => new PairedPrintTransport(wrongClient).ClaimAsync(identity, binding)) &&
            scripted.Calls == calls);
        checks++;

        var localPrinterCalls = 0;
        Require(!LocalPrinterTest.Run(() => false, _ => localPrinterCalls++) && localPrinterCalls == 0);
        checks++;
        Require(LocalPrinterTest.Run(() => true, payload =>
        {
            Require(PngStickerValidator.IsValid(payload));
            localPrinterCalls++;
        }) && localPrinterCalls == 1);
        checks++;
        try
        {
            LocalPrinterTest.Run(() => true, _ =>
            {
                localPrinterCalls++;
                throw new IOException("SYNTHETIC_PRINTER_FAILURE");
            });
        }
        catch (IOException)
        {
        }
        Require(localPrinterCalls == 2);
        checks++;
        Require(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "JalvaRa.slnx")));
        checks++;

        var directory = Path.Combine(Directory.GetCurrentDirectory(), ".tmp", "paired-print-receipts-" + Guid.NewGuid().ToString("N"));
        var protector = new EphemeralDataProtectionProvider().CreateProtector("synthetic-receipts");
        var store = new PairedPrintReceiptStore(directory, protector);
        Require(store.Read() is null && !Directory.Exists(directory));
        checks++;
        var uncertain = new PairedPrintReceipt(
            lease, "uncertain", false, false, "PRINT_OUTCOME_UNCERTAIN");
        store.Save(uncertain);
        var receipt = store.Read();
        Require(receipt is { State: "uncertain", Printed: false, Retryable: false } &&
            receipt.Lease is { Payload: "" });
        checks++;
        var printed = uncertain with
        {
            State = "completed",
            Printed = true,
            SafeCode = null
        };
        store.Save(printed);
        receipt = store.Read();
        Require(receipt is { State: "completed", Printed: true });
        checks++;
        store.Save(printed with { State = "acknowledged" });
        Require(store.Read() is null && Directory.GetFiles(directory).Length == 3);
        checks++;
        Require(Directory.GetFiles(directory).All(file => !Encoding.UTF8.GetString(File.ReadAllBytes(file))
            .Contains(lease.LeaseToken.ToString("D"), StringComparison.Ordinal)));
        checks++;
        var wrongProtector = false;
        try
        {
            _ = new PairedPrintReceiptStore(directory, new EphemeralDataProtectionProvider().CreateProtector("other")).Read();
        }
        catch (CryptographicException)
        {
            wrongProtector = true;
        }
        Require(wrongProtector);
        checks++;

        var physicalCalls = 0;
        var workerStore = new PairedPrintReceiptStore(Path.Combine(directory, "worker"), protector);
        var worker = new PairedPrintWorker(transport, workerStore, (_, _) => physicalCalls++);
        scripted.Status = HttpStatusCode.OK;
        scripted.WrongCompletion = false;
        scripted.FailCompletion = true;
        var completionDisconnected = false;
        try
        {
            await worker.StepAsync(identity, binding);
        }
        catch (HttpRequestException)
        {
            completionDisconnected = true;
        }
        Require(completionDisconnected && physicalCalls == 1 && workerStore.Read() is
            { State: "completed", Printed: true });
        checks++;
        scripted.FailCompletion = false;
        Require(await worker.StepAsync(identity, binding) && physicalCalls == 1 && workerStore.Read() is null);
        checks++;
        workerStore.Save(uncertain);
        Require(await worker.StepAsync(identity, binding) && physicalCalls == 1 && workerStore.Read() is null);
        checks++;
        var routedMedia = new List<PrintRasterMedia>();
        var routingWorker = new PairedPrintWorker(transport, workerStore, (_, _) =>
            throw new InvalidOperationException("Unexpected legacy print"),
            (_, _, media) => routedMedia.Add(media));
        scripted.Lease = lease with { WidthMm = 40, HeightMm = 30 };
        Require(await routingWorker.StepAsync(identity, binding) &&
            routedMedia is [{ WidthMm: 40, HeightMm: 30, Office: false }]);
        checks++;
        using var officeRaster = new Bitmap(1679, 2374);
        using var officePng = new MemoryStream();
        officeRaster.Save(officePng, ImageFormat.Png);
        scripted.Lease = ozon with { Payload = Convert.ToBase64String(officePng.ToArray()) };
        var officeBinding = binding with { DocumentPrinter = "Synthetic office printer" };
        Require(await routingWorker.StepAsync(identity, officeBinding) &&
            routedMedia.Count == 2 && routedMedia[1].Office);
        checks++;
        scripted.Lease = lease;
        Require((await transport.ConfigurationAsync(identity))!.Bindings.Single().WarehouseId == binding.Warehouse);
        checks++;
        scripted.ErpWarehouseId = erpWarehouseId;
        Require((await transport.ConfigurationAsync(identity))!.Bindings.Single().ErpWarehouseId == erpWarehouseId);
        checks++;
        scripted.ErpWarehouseId = Guid.Empty;
        Require(await Rejected(() => transport.ConfigurationAsync(identity)));
        checks++;
        scripted.ErpWarehouseId = null;
        scripted.InvalidConfiguration = true;
        Require(await Rejected(() => transport.ConfigurationAsync(identity)));
        checks++;
        scripted.InvalidConfiguration = false;

        int[] retryableStatuses = [408, 429, 500, 502, 503, 504];
        foreach (var status in retryableStatuses)
        {
            scripted.OverrideStatus = (HttpStatusCode)status;
            foreach (var operation in (Func<Task>[])
                     [
                         () => transport.ConfigurationAsync(identity),
                         () => transport.ClaimAsync(identity, binding),
                         () => transport.CompleteAsync(identity, binding, lease, true, false),
                         () => transport.CompleteAsync(identity, binding, ozon, true, false)
                     ])
            {
                Require(!(await PairedPrintRecovery.AttemptAsync(operation)));
                checks++;
            }
        }
        int[] rejectedStatuses = [400, 401, 403, 404, 409, 423, 501, 301];
        foreach (var status in rejectedStatuses)
        {
            scripted.OverrideStatus = (HttpStatusCode)status;
            foreach (var operation in (Func<Task>[])
                     [
                         () => transport.ConfigurationAsync(identity),
                         () => transport.ClaimAsync(identity, binding),
                         () => transport.CompleteAsync(identity, binding, lease, true, false)
                     ])
            {
                Require(await Rejected(() => PairedPrintRecovery.AttemptAsync(operation)));
                checks++;
            }
        }
        scripted.OverrideStatus = null;
        scripted.InvalidConfiguration = true;
        Require(await Rejected(() => PairedPrintRecovery.AttemptAsync(() => transport.ConfigurationAsync(identity))));
        checks++;
        scripted.InvalidConfiguration = false;
        scripted.Status = HttpStatusCode.NoContent;
        Require(await PairedPrintRecovery.AttemptAsync(() => transport.ConfigurationAsync(identity)));
        checks++;
        Require(await PairedPrintRecovery.AttemptAsync(() => transport.ClaimAsync(identity, binding)));
        checks++;

        Require(Enumerable.SequenceEqual([5.0, 10.0, 20.0, 40.0, 60.0, 60.0],
            new[] { 1, 2, 3, 4, 5, 100 }.Select(n => PairedPrintRecovery.Delay(n).TotalSeconds)));
        checks++;
        Require(!(await PairedPrintRecovery.AttemptAsync(() => throw new TaskCanceledException())));
        checks++;
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();
        var cancelledInvoked = false;
        var cancelled = false;
        try
        {
            await PairedPrintRecovery.AttemptAsync(() => { cancelledInvoked = true; return Task.CompletedTask; }, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        Require(cancelled && !cancelledInvoked);
        checks++;

        foreach (var response in new[] { lease, ozon, supplyLease })
        {
            var recoverySpools = 0;
            scripted.Lease = response;
            scripted.Status = HttpStatusCode.OK;
            scripted.CompletionStatus = HttpStatusCode.BadGateway;
            var recoveryStore = new PairedPrintReceiptStore(Path.Combine(directory, "recovery-" + response.ArtifactKind), protector);
            var recoveryWorker = new PairedPrintWorker(transport, recoveryStore, (_, _) => recoverySpools++);
            Require(!(await PairedPrintRecovery.AttemptAsync(() => recoveryWorker.StepAsync(identity, binding))) &&
                recoverySpools == 1 && recoveryStore.Read() is { State: "completed", Printed: true });
            checks++;
            var claims = scripted.Claims;
            Require(!(await PairedPrintRecovery.AttemptAsync(() => recoveryWorker.StepAsync(identity, binding))) &&
                recoverySpools == 1 && scripted.Claims == claims);
            checks++;
            scripted.CompletionStatus = null;
            recoveryWorker = new PairedPrintWorker(transport, recoveryStore, (_, _) => recoverySpools++);
            Require(await PairedPrintRecovery.AttemptAsync(() => recoveryWorker.StepAsync(identity, binding)) &&
                recoverySpools == 1 && scripted.Claims == claims && recoveryStore.Read() is null);
            checks++;
        }
        scripted.Lease = lease;
        scripted.Status = HttpStatusCode.OK;
        scripted.CompletionStatus = HttpStatusCode.Conflict;
        scripted.CompletionCode = "PAIRED_PRINT_LEASE_SUPERSEDED";
        var supersededStore = new PairedPrintReceiptStore(Path.Combine(directory, "superseded"), protector);
        var supersededSpools = 0;
        var supersededWorker = new PairedPrintWorker(transport, supersededStore, (_, _) => supersededSpools++);
        supersededStore.Save(printed);
        var supersededClaims = scripted.Claims;
        Require(await PairedPrintRecovery.AttemptAsync(() => supersededWorker.StepAsync(identity, binding)) &&
            supersededSpools == 0 && scripted.Claims == supersededClaims && supersededStore.Read() is null);
        checks++;
        scripted.CompletionCode = "PAIRED_PRINT_CONFLICT";
        var conflictStore = new PairedPrintReceiptStore(Path.Combine(directory, "conflict"), protector);
        conflictStore.Save(printed);
        Require(await Rejected(() => PairedPrintRecovery.AttemptAsync(() =>
            new PairedPrintWorker(transport, conflictStore, (_, _) => supersededSpools++).StepAsync(identity, binding))) &&
            supersededSpools == 0 && conflictStore.Read() is { State: "completed" });
        checks++;
        scripted.CompletionStatus = null;
        scripted.CompletionCode = null;

        var settingsPath = Path.Combine(directory, "settings", "paired-settings.json");
        var saved = binding with { QueuePrinter = "Synthetic logical queue" };
        PairedPrintSettingsWriter.Save(settingsPath, saved);
        Require(PairedPrintEntryPoint.ReadBinding(settingsPath) == saved);
        checks++;
        PairedPrintSettingsWriter.Save(settingsPath, saved with { Printer = "Synthetic replacement" });
        Require(PairedPrintEntryPoint.ReadBinding(settingsPath).Printer == "Synthetic replacement" &&
            Directory.GetFiles(Path.GetDirectoryName(settingsPath)!, "*.backup-*").Length == 1);
        checks++;
        var rejectedConfiguration = false;
        try
        {
            PairedPrintSettingsWriter.Save(settingsPath, saved with { Warehouse = Guid.Empty });
        }
        catch (PrintAgentConfigurationException)
        {
            rejectedConfiguration = true;
        }
        Require(rejectedConfiguration && PairedPrintEntryPoint.ReadBinding(settingsPath).Printer == "Synthetic replacement");
        checks++;
#if WINDOWS
        PairedPrintConfigurationForm.RenderSyntheticPreview(Path.Combine(directory, "configuration-preview.png"));
#endif
        checks++;

        checks += await PairedPrintStartupSelfTest.Run(directory);
        checks += await PairedDocumentSelfTest.RunAsync(directory, protector);
        return new
        {
            completed = true,
            checksPassed = checks,
            automaticPhysicalPrints = 0,
            productStickersPrinted = 0,
            watcherStarted = false,
            liveServerContacted = false,
            syntheticOnly = true,
            directory
        };
    }

    private static async Task<bool> Rejected(Func<Task> operation)
    {
        try
        {
            await operation();
            return false;
        }
        catch (PrintAgentProtocolException)
        {
            return true;
        }
    }

    private static void Require(bool value, [CallerLineNumber] int line = 0)
    {
        if (!value)
        {
            throw new InvalidOperationException($"PAIRED_PRINT_SELF_TEST_FAILED:{line}");
        }
    }

    private sealed class Scripted(PairedDeviceToken identity, PairedPrintLease lease) : HttpMessageHandler
    {
        internal PairedPrintLease Lease = lease;
        internal string? LastCompletionPath;
        internal int Calls;
        internal int Completions;
        internal int Claims;
        internal HttpStatusCode? OverrideStatus;
        internal HttpStatusCode? CompletionStatus;
        internal string? CompletionCode;
        internal bool WrongCompletion;
        internal bool FailCompletion;
        internal bool InvalidConfiguration;
        internal Guid? ErpWarehouseId;
        internal HttpStatusCode Status = HttpStatusCode.OK;

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken ct)
        {
            Calls++;
            var uri = request.RequestUri ?? throw new InvalidOperationException("SYNTHETIC_URI_REQUIRED");
            Require(uri.Host == VelrinixServerAddresses.Primary.Host && uri.Scheme == Uri.UriSchemeHttps &&
                request.Headers.Authorization?.Parameter == identity.Encode() &&
                request.Headers.GetValues("X-VELRINIX-Request").Single() == "1");
            if (OverrideStatus is { } forcedStatus)
            {
                return new HttpResponseMessage(forcedStatus);
            }
            if (uri.AbsolutePath == "/api/v1/devices/print/jobs/configuration")
            {
                var binding = ErpWarehouseId is { } erp
                    ? new
                    {
                        owner = Lease.Owner,
                        ownerName = "Synthetic owner",
                        marketplaceAccountId = Lease.Account,
                        marketplaceAccountName = "Synthetic account",
                        warehouseId = Lease.Warehouse,
                        warehouseName = "Synthetic warehouse",
                        erpWarehouseId = erp
                    }
                    : (object)new
                    {
                        owner = Lease.Owner,
                        ownerName = "Synthetic owner",
                        marketplaceAccountId = Lease.Account,
                        marketplaceAccountName = "Synthetic account",
                        warehouseId = InvalidConfiguration ? Guid.Empty : Lease.Warehouse,
                        warehouseName = "Synthetic warehouse"
                    };
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = JsonContent.Create(new
                    {
                        schema = "jalvara.paired-print-configuration.v1",
                        approved = true,
                        queuePrinter = "Synthetic queue",
                        bindings = new[] { binding }
                    })
                };
            }
            if (uri.AbsolutePath is "/api/v1/devices/print/jobs/complete" or "/api/v1/devices/print/jobs/ozon/complete")
            {
                LastCompletionPath = uri.AbsolutePath;
                Completions++;
                if (CompletionStatus is { } status)
                {
                    return new HttpResponseMessage(status)
                    {
                        Content = CompletionCode is null ? null : JsonContent.Create(new { code = CompletionCode })
                    };
                }
                if (FailCompletion)
                {
                    throw new HttpRequestException("SYNTHETIC_DISCONNECTION");
                }
                using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct));
                var state = body.RootElement.GetProperty("printed").GetBoolean()
                    ? "Printed"
                    : body.RootElement.GetProperty("retryable").GetBoolean()
                        ? "RetryPending"
                        : "Failed";
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = JsonContent.Create(new
                    {
                        schema = "jalvara.paired-print-completion.v1",
                        jobId = WrongCompletion ? Guid.NewGuid() : Lease.JobId,
                        state,
                        retrying = false
                    })
                };
            }
            Require(uri.AbsolutePath == "/api/v1/devices/print/jobs/claim");
            Claims++;
            using var claimRequest = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct));
            Require(claimRequest.RootElement.GetProperty("acceptSupplyQr").GetBoolean());
            Require(claimRequest.RootElement.GetProperty("marketplaceAccountId").GetGuid() != Guid.Empty);
            return new HttpResponseMessage(Status) { Content = JsonContent.Create(Lease) };
        }
    }
}
