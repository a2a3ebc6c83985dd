/*
 * Runs a single-instance print agent that reads a local paired-settings file and a protected
 * device identity, then loops over label and document work until cancelled. RunAsync re-reads the
 * identity on every pass and stops if it differs from the startup copy. It refreshes the server
 * configuration at most once per 60 seconds through SelectBindings and rotates through the
 * resulting account and warehouse bindings. It creates one label worker and one document worker
 * per pair on first use. Failed passes back off with a capped counter, while document faults pause
 * only documents. PairedPrintIdentity opens the pairing key ring after rejecting reparse points on
 * the key path.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using JalvaRa.Shared.Devices;

namespace JalvaRa.PrintAgent;

internal static class PairedPrintEntryPoint
{
    /// <summary>
    /// Unknown JSON members are disallowed and nesting is capped at depth 4, so a settings file
    /// with extra fields fails to deserialize; inside RunAsync that exception reaches the final
    /// catch and returns 3.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 4
    };

    internal static async Task<int> RunAsync()
    {
        // The mutex is named in the per-session Local namespace and requested as initially owned;
        // owned is false when another process in this session already holds it, and the method
        // then returns 4 without doing any work.
        using var mutex = new Mutex(
            true,
            @"Local\JalvaRa.PrintAgent.WarehouseWorker",
            out bool owned);
        if (!owned)
            return 4;
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "JalvaRa",
                "PrintAgent");
            // The anchor binding is read once at startup, so later edits to the settings file have
            // no effect until the agent restarts.
            PairedPrintBinding binding = ReadBinding(Path.Combine(root, "paired-settings.json"));
            using PairedDeviceToken identity = PairedPrintIdentity.Read();
            using var wake = new PairedPrintWakeSignal(identity.DeviceId);
            using HttpClient client = PairedPrintTransport.CreateClient();
            var transport = new PairedPrintTransport(client);
            // Both worker maps are keyed by account and warehouse and persist across configuration
            // refreshes, so each pair's worker and receipt store are reused for the whole run.
            var workers = new Dictionary<(Guid Account, Guid Warehouse), PairedPrintWorker>();
            var documentWorkers = new Dictionary<(Guid Account, Guid Warehouse), PairedDocumentWorker>();
            // MinValue means documents are enabled from the first pass; a document fault moves
            // this forward to pause them.
            DateTimeOffset documentsPausedUntil = DateTimeOffset.MinValue;
            PairedPrintBinding[] bindings = [];
            // MinValue forces a configuration fetch on the first pass. refreshAt only advances
            // after SelectBindings succeeds, and SelectBindings never returns an empty array, so
            // bindings is non-empty by the time it is indexed.
            DateTimeOffset refreshAt = DateTimeOffset.MinValue;
            int next = 0;
            int failures = 0;
            var schedule = new PairedPrintWakeSchedule();
            using var stop = new CancellationTokenSource();
            // Setting Cancel to true keeps Ctrl+C from terminating the process; the cancelled
            // token ends the loop and RunAsync returns 0.
            ConsoleCancelEventHandler cancel = (_, args) =>
            {
                args.Cancel = true;
                stop.Cancel();
            };
            Console.CancelKeyPress += cancel;
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    using PairedDeviceToken current = PairedPrintIdentity.Read();
                    // The token is compared by device, organization and full encoding. Any
                    // difference throws, bypasses the cancellation catch, and ends the agent with
                    // code 3 via the outer protocol catch.
                    if (current.DeviceId != identity.DeviceId ||
                        current.OrganizationId != identity.OrganizationId ||
                        current.Encode() != identity.Encode())
                    {
                        throw new PrintAgentProtocolException("PAIRED_PRINT_IDENTITY_CHANGED");
                    }
                    bool processed = false;
                    bool ok = await PairedPrintRecovery.AttemptAsync(async () =>
                    {
                        if (DateTimeOffset.UtcNow >= refreshAt)
                        {
                            PrintConfiguration configuration =
                                await transport.ConfigurationAsync(identity, stop.Token);
                            bindings = SelectBindings(binding, configuration);
                            refreshAt = DateTimeOffset.UtcNow.AddSeconds(60);
                        }
                        // Round-robin selection: with 3 bindings, next values 0,1,2,3 pick indexes
                        // 0,1,2,0.
                        PairedPrintBinding selected = bindings[next++ % bindings.Length];
                        // Resetting before next can wrap keeps it non-negative, because a negative
                        // modulo result would be an invalid index.
                        if (next == int.MaxValue)
                            next = 0;
                        var key = (selected.Account, selected.Warehouse);
                        if (!workers.TryGetValue(key, out PairedPrintWorker? worker))
                        {
                            // Receipts are partitioned per device, owner, account and warehouse;
                            // the "N" format writes each Guid as 32 hex digits without hyphens.
                            string receiptPath = Path.Combine(root,
                                "paired-receipts",
                                identity.DeviceId.ToString("N"),
                                selected.Owner.ToString("N"),
                                selected.Account.ToString("N"),
                                selected.Warehouse.ToString("N"));
                            worker = new PairedPrintWorker(
                                transport,
                                new PairedPrintReceiptStore(
                                    receiptPath,
                                    PairedPrintIdentity.ReceiptProtector()),
                                WindowsImagePrinter.Print,
                                PrintCarrierLabel);
                            workers.Add(key, worker);
                        }
                        // processed records whether the label worker, or the document worker
                        // below, reported work. It decides whether the loop continues without
                        // waiting.
                        processed = await worker.StepAsync(
                            identity,
                            selected,
                            stop.Token);
                        // While documents are paused, only the label step runs for the selected
                        // binding.
                        if (DateTimeOffset.UtcNow >= documentsPausedUntil)
                        {
                            if (!documentWorkers.TryGetValue(key, out PairedDocumentWorker? documents))
                            {
                                string documentPath = Path.Combine(root,
                                    "paired-document-receipts",
                                    identity.DeviceId.ToString("N"),
                                    selected.Owner.ToString("N"),
                                    selected.Account.ToString("N"),
                                    selected.Warehouse.ToString("N"));
                                documents = new PairedDocumentWorker(
                                    transport,
                                    new PairedDocumentReceiptStore(
                                        documentPath,
                                        PairedPrintIdentity.ReceiptProtector()),
                                    WindowsDocumentPrinter.Print,
                                    WindowsImagePrinter.Print);
                                documentWorkers.Add(key, documents);
                            }
                            try
                            {
                                processed |= await documents.StepAsync(
                                    identity,
                                    selected,
                                    stop.Token);
                            }
                            catch (PrintAgentProtocolException error)
                            {
                                // Documents are a separate capability from labels. A
                                // document fault pauses documents only and must
                                // not disable the label conveyor.
                                Console.WriteLine(error.ErrorCode);
                                // The documents-unsupported code pauses documents for 10 minutes
                                // and any other protocol code for 2. Other exception types are not
                                // caught here and go to the recovery wrapper.
                                documentsPausedUntil = DateTimeOffset.UtcNow
                                    .AddMinutes(
                                        error.ErrorCode == "PAIRED_DOCUMENTS_UNSUPPORTED"
                                            ? 10 : 2);
                            }
                        }
                    }, stop.Token);
                    // failures resets to 0 on success and climbs to at most 5, so the recovery
                    // delay is computed from values 1 to 5.
                    failures = ok ? 0 : Math.Min(failures + 1, 5);
                    if (!ok)
                        Console.WriteLine("PAIRED_PRINT_RETRY_PENDING");
                    if (!ok)
                    {
                        schedule.Backoff();
                        // If the token is cancelled during this delay, the
                        // OperationCanceledException is caught below and the method returns 0.
                        await Task.Delay(PairedPrintRecovery.Delay(failures), stop.Token);
                        continue;
                    }
                    if (schedule.ContinueImmediately(processed, bindings.Length))
                        continue;
                    // The wait shrinks as bindings grow: 1 binding waits 5000 ms, 4 wait 1250 ms,
                    // and 20 would give 250 ms but are floored at 500 ms. Max(1, …) guards
                    // division by zero.
                    bool announced = await wake.WaitAsync(
                        TimeSpan.FromMilliseconds(Math.Max(500, 5000 / Math.Max(1, bindings.Length))),
                        stop.Token);
                    // A true result means a wake signal arrived before the timeout rather than the
                    // wait simply expiring.
                    if (announced)
                        schedule.Wake(bindings.Length);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
            }
            finally
            {
                // Removing the handler stops a later Ctrl+C from reaching a token source that is
                // about to be disposed.
                Console.CancelKeyPress -= cancel;
            }
            return 0;
        }
        catch (PrintAgentConfigurationException error)
        {
            Console.WriteLine(error.ErrorCode);
            return 3;
        }
        catch (PrintAgentProtocolException error)
        {
            Console.WriteLine(error.ErrorCode);
            return 3;
        }
        catch
        {
            // Any exception not matched above, including JSON or I/O failures, prints a generic
            // code and returns 3.
            Console.WriteLine("PAIRED_PRINT_STOPPED_SAFELY");
            return 3;
        }
    }

    /// <summary>
    /// Office media goes to the document printer as a single-page payload. The legacy-label flag
    /// uses the image printer's default size, and all other media pass their width and height in
    /// millimetres.
    /// </summary>
    private static void PrintCarrierLabel(
        PairedPrintBinding binding,
        byte[] payload,
        JalvaRa.Printing.PrintRasterMedia media)
    {
        if (media.Office)
            WindowsDocumentPrinter.Print(binding.DocumentPrinter!, [payload]);
        else if (media.IsLegacyOzonLabel)
            WindowsImagePrinter.Print(binding.Printer, payload);
        else
            WindowsImagePrinter.Print(binding.Printer, payload,
                media.WidthMm, media.HeightMm);
    }

    /// <summary>
    /// Keeps only choices for the anchor's owner. It rejects the configuration as revoked if it is
    /// unconfigured, if its queue printer differs from the anchor's (QueuePrinter, falling back to
    /// Printer), or if the owner has no choices.
    /// </summary>
    internal static PairedPrintBinding[] SelectBindings(
        PairedPrintBinding anchor,
        PrintConfiguration configuration)
    {
        PrintBindingChoice[] ownerChoices = configuration.Bindings
            .Where(b => b.OwnerId == anchor.Owner)
            .ToArray();
        if (!configuration.Configured ||
            configuration.QueuePrinter != (anchor.QueuePrinter ?? anchor.Printer) ||
            ownerChoices.Length == 0)
        {
            throw new PrintAgentProtocolException("PAIRED_PRINT_BINDING_REVOKED");
        }
        // An ERP warehouse id that is present but Guid.Empty marks the whole configuration invalid
        // rather than being skipped.
        if (ownerChoices.Any(b => b.ErpWarehouseId == Guid.Empty))
            throw new PrintAgentProtocolException("PAIRED_PRINT_CONFIGURATION_INVALID");
        // A choice qualifies if it has an ERP warehouse id or exactly matches the anchor pair.
        // Example: anchor (A,W1) with choices (A,W1,no ERP), (B,W2,ERP), (C,W3,no ERP) yields
        // [(A,W1),(B,W2)]. Each copy differs from the anchor only in account and warehouse;
        // Distinct relies on record equality, and the ordering keeps the rotation stable across
        // refreshes.
        PairedPrintBinding[] bindings = ownerChoices
            .Where(
                b => b.ErpWarehouseId.HasValue ||
                     (b.AccountId == anchor.Account &&
                      b.WarehouseId == anchor.Warehouse))
            .Select(b => anchor with {
                Account = b.AccountId,
                Warehouse = b.WarehouseId
            })
            .Distinct()
            .OrderBy(b => b.Account)
            .ThenBy(b => b.Warehouse)
            .ToArray();
        if (bindings.Length == 0)
            throw new PrintAgentProtocolException("PAIRED_PRINT_BINDING_REVOKED");
        return bindings;
    }

    /// <summary>
    /// The path must be absolute, and every existing ancestor directory must not be a reparse
    /// point.
    /// </summary>
    internal static PairedPrintBinding ReadBinding(string path)
    {
        if (!Path.IsPathFullyQualified(path))
            throw new PrintAgentConfigurationException("PAIRED_PRINT_SETTINGS_REJECTED");
        for (
            DirectoryInfo? directory = new FileInfo(path).Directory;
            directory is not null;
            directory = directory.Parent)
        {
            if (directory.Exists &&
                (directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new PrintAgentConfigurationException("PAIRED_PRINT_SETTINGS_REJECTED");
            }
        }
        var file = new FileInfo(path);
        // The file must exist, hold 1 to 4096 bytes, and not itself be a reparse point.
        if (!file.Exists || file.Length <= 0 || file.Length > 4096 ||
            (file.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new PrintAgentConfigurationException("PAIRED_PRINT_SETTINGS_REJECTED");
        }
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        // The length is checked again on the opened stream because the file can change between the
        // FileInfo check and the open; FileShare.Read blocks writers while it is read.
        if (stream.Length <= 0 || stream.Length > 4096)
            throw new PrintAgentConfigurationException("PAIRED_PRINT_SETTINGS_REJECTED");
        Settings? settings = JsonSerializer.Deserialize<Settings>(stream, Json);
        // Settings must be schema v1 or v2 and enabled, with non-empty owner, account and
        // warehouse, and a non-blank printer name of at most 256 characters without control
        // characters.
        if (settings is null ||
            settings.Schema is not ("jalvara.paired-print-settings.v1" or
                "jalvara.paired-print-settings.v2") ||
                !settings.Enabled || settings.Owner == Guid.Empty ||
                settings.Account == Guid.Empty || settings.Warehouse == Guid.Empty ||
                string.IsNullOrWhiteSpace(settings.Printer) ||
                settings.Printer.Length > 256 ||
                settings.Printer.Any(char.IsControl) ||
                // v1 has no document printer, v2 requires an explicit
                // document printer distinct from the label printer.
                settings.Schema.EndsWith(".v1", StringComparison.Ordinal) !=
                    (settings.DocumentPrinter is null) ||
                (settings.DocumentPrinter is not null &&
                 (!PairedPrintTransport.DocumentPrinterName(settings.DocumentPrinter) ||
                  settings.DocumentPrinter == settings.Printer))
            )
        {
            throw new PrintAgentConfigurationException("PAIRED_PRINT_SETTINGS_REJECTED");
        }
        return new PairedPrintBinding(
            settings.Owner,
            settings.Account,
            settings.Printer,
            settings.Warehouse,
            settings.QueuePrinter,
            settings.DocumentPrinter);
    }

    /// <summary>
    /// Warehouse defaults to Guid.Empty when absent from the JSON, which the validation above then
    /// rejects.
    /// </summary>
    private sealed record Settings(
        string Schema,
        bool Enabled,
        Guid Owner,
        Guid Account,
        string Printer,
        Guid Warehouse = default,
        string? QueuePrinter = null,
        string? DocumentPrinter = null);
}

/// <summary>
/// Both members open the same pairing key ring with the same application name and no automatic key
/// generation, so only existing keys are used. They differ in protector purpose, which keeps
/// receipt payloads and pairing state from decrypting each other.
/// </summary>
internal static class PairedPrintIdentity
{
    internal static IDataProtector ReceiptProtector()
    {
        if (!OperatingSystem.IsWindows())
            throw new PrintAgentConfigurationException("PAIRED_PRINT_WINDOWS_REQUIRED");
        string identityRoot = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "JalvaRa",
                "WorkstationAgent",
                "DevicePairing");
        var keys = new DirectoryInfo(Path.Combine(identityRoot, "keys"));
        if (!keys.Exists)
            throw new PrintAgentConfigurationException("DEVICE_NOT_PAIRED");
        // Walks from the keys directory up to the drive root, rejecting the key ring if any
        // directory on the way is a reparse point.
        for (DirectoryInfo? directory = keys; directory is not null;
             directory = directory.Parent)
        {
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new PrintAgentConfigurationException("PAIRED_STORAGE_REJECTED");
        }
        return DataProtectionProvider.Create(keys, options =>
        {
            options.SetApplicationName("JalvaRa.Workstation.DevicePairing");
            options.DisableAutomaticKeyGeneration();
        }).CreateProtector("paired-print-receipt-v1");
    }

    /// <summary>
    /// Reads and decrypts the pairing state with the key ring under the same checks as
    /// ReceiptProtector.
    /// </summary>
    internal static PairedDeviceToken Read()
    {
        if (!OperatingSystem.IsWindows())
            throw new PrintAgentConfigurationException("PAIRED_PRINT_WINDOWS_REQUIRED");
        string identityRoot = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "JalvaRa",
                "WorkstationAgent",
                "DevicePairing");
        string state = Path.Combine(identityRoot, "state");
        var keys = new DirectoryInfo(Path.Combine(identityRoot, "keys"));
        try
        {
            if (!keys.Exists)
                throw new PrintAgentConfigurationException("DEVICE_NOT_PAIRED");
            for (DirectoryInfo? directory = keys; directory is not null;
                 directory = directory.Parent)
            {
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new PrintAgentConfigurationException("PAIRED_STORAGE_REJECTED");
            }
            IDataProtectionProvider provider =
                DataProtectionProvider.Create(keys, options =>
                {
                    options.SetApplicationName("JalvaRa.Workstation.DevicePairing");
                    options.DisableAutomaticKeyGeneration();
                });
            return ProtectedPairedDeviceReader.Read(
                state,
                provider.CreateProtector("device-pairing-state-v1"));
        }
        catch (PrintAgentConfigurationException)
        {
            // Configuration errors such as DEVICE_NOT_PAIRED keep their own code; every other
            // failure, including a decryption or parsing error, is reported as identity
            // unavailable.
            throw;
        }
        catch
        {
            throw new PrintAgentConfigurationException("PAIRED_PRINT_IDENTITY_UNAVAILABLE");
        }
    }
}
