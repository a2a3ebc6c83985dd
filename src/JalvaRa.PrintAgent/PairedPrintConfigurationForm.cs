/*
 * Lets a Windows operator pick a server-approved binding and local printers, print confirmed
 * tests, and enable the paired print worker. Normally the constructor fills both printer lists
 * from the installed printers, and Load fetches the configuration with the paired identity. Fill
 * then lists the bindings and stores the configuration, and the device id is recorded. SaveAsync
 * reads that state, rejects anything unapproved or inconsistent, and passes the binding to
 * PairedPrintStartup.EnableAsync together with EnsureQuiescent. The synthetic constructor skips
 * identity, network and installed printers so RenderSyntheticPreview can draw the window.
 */
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using JalvaRa.Shared.Devices;

namespace JalvaRa.PrintAgent;

/// <summary>The operator's window behind <c>--configure-paired</c> (Windows only): picks one of the server's
/// bindings and the local label printer (and optionally an A4 document printer), prints tests and enables the
/// paired worker through <see cref="PairedPrintStartup.EnableAsync"/>.</summary>
internal sealed class PairedPrintConfigurationForm : Form
{
    /// <summary>
    /// The Local\ prefix makes this a session-local mutex name; EnsureQuiescent probes it to tell
    /// whether the worker is running.
    /// </summary>
    private const string WorkerMutex = @"Local\JalvaRa.PrintAgent.WarehouseWorker";
    /// <summary>
    /// This entry is always item 0 of the document list, and DocumentPrinter treats index 0 as no
    /// printer.
    /// </summary>
    private const string NoDocumentPrinter = "(нет)";
    /// <summary>
    /// Holds paired-settings.json and the per-device receipt folders.
    /// </summary>
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalvaRa", "PrintAgent");

    private readonly Label status = new() { Location = new(12, 12), Size = new(600, 36) };
    /// <summary>
    /// Single selection lets SaveAsync require exactly one chosen row.
    /// </summary>
    private readonly ListView bindings = new()
    {
        Location = new(12, 52), Size = new(600, 180), View = View.Details, FullRowSelect = true,
        MultiSelect = false, HideSelection = false
    };
    /// <summary>
    /// DropDownList accepts only listed names, so SelectedItem is either null or a printer name
    /// string.
    /// </summary>
    private readonly ComboBox labelPrinter = new()
    {
        Location = new(200, 244), Size = new(260, 24), DropDownStyle = ComboBoxStyle.DropDownList
    };
    private readonly ComboBox documentPrinter = new()
    {
        Location = new(200, 278), Size = new(260, 24), DropDownStyle = ComboBoxStyle.DropDownList
    };
    private readonly Button save = new() { Location = new(412, 320), Size = new(200, 30), Text = "Сохранить и запустить" };
    /// <summary>
    /// Stays null until Fill runs; SaveAsync refuses while it is null or not approved.
    /// </summary>
    private PrintConfiguration? configuration;
    /// <summary>
    /// Stays Guid.Empty until a configuration loads, and ReceiptDirectories then searches under
    /// that empty id; the synthetic form never sets it.
    /// </summary>
    private Guid deviceId;

    public PairedPrintConfigurationForm() : this(synthetic: false) { }

    private PairedPrintConfigurationForm(bool synthetic)
    {
        Text = "JalvaRa — печать на рабочем месте";
        ClientSize = new(624, 362);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        bindings.Columns.Add("Владелец", 200);
        bindings.Columns.Add("Кабинет", 200);
        bindings.Columns.Add("Склад", 190);
        var testLabel = new Button { Location = new(472, 243), Size = new(140, 26), Text = "Тестовая этикетка" };
        var testDocument = new Button { Location = new(472, 277), Size = new(140, 26), Text = "Тестовая страница A4" };
        Controls.AddRange([
            status, bindings,
            new Label { Location = new(12, 248), Size = new(184, 20), Text = "Принтер этикеток:" }, labelPrinter, testLabel,
            new Label { Location = new(12, 282), Size = new(184, 20), Text = "Принтер A4 (необязательно):" },
            documentPrinter, testDocument, save
        ]);
        testLabel.Click += (_, _) => TestLabel();
        testDocument.Click += (_, _) => TestDocument();
        save.Click += async (_, _) => await SaveAsync();
        // Added before any printer, so each printer sits one index higher in the document list
        // than in the label list.
        documentPrinter.Items.Add(NoDocumentPrinter);
        if (synthetic)
        {
            labelPrinter.Items.Add("Синтетический принтер этикеток");
            documentPrinter.Items.Add("Синтетический принтер A4");
            labelPrinter.SelectedIndex = 0;
            // Index 1 is the synthetic A4 printer, because index 0 is the no-printer entry.
            documentPrinter.SelectedIndex = 1;
            Fill(new PrintConfiguration("jalvara.paired-print-configuration.v1", true, "Синтетический принтер этикеток",
            [
                new PrintBindingChoice(Guid.NewGuid(), "Синтетический владелец", Guid.NewGuid(), "Синтетический кабинет",
                    Guid.NewGuid(), "Синтетический склад")
            ]));
            // Returning here skips printer enumeration and the Load handler, so the preview
            // touches neither the spooler nor the server.
            return;
        }
        foreach (string printer in PrinterSettings.InstalledPrinters)
        {
            labelPrinter.Items.Add(printer);
            documentPrinter.Items.Add(printer);
        }
        // Documents default to none, and the label printer stays unselected, so tests and Save
        // refuse with PAIRED_PRINT_PRINTER_REQUIRED until one is picked.
        documentPrinter.SelectedIndex = 0;
        status.Text = "Загрузка конфигурации с сервера…";
        // Loading starts when the form first loads, on its UI thread, so Fill and Refuse can
        // update controls after the await.
        Load += async (_, _) => await LoadConfigurationAsync();
    }

    /// <summary>Runs <paramref name="action"/> on a new STA thread, as Windows Forms requires, and waits for it.</summary>
    internal static void RunOnSta(Action action)
    {
        // The worker thread writes this and it is read only after Join, so no further
        // synchronization is needed.
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try { action(); }
            catch (Exception error) { failure = error; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // Rethrows on the calling thread with the original stack trace preserved.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>The window filled with synthetic data (no identity, no network), drawn to a PNG at
    /// <paramref name="path"/>.</summary>
    internal static void RenderSyntheticPreview(string path) => RunOnSta(() =>
    {
        // Placed far off-screen so that Show creates the window handle DrawToBitmap needs without
        // the window appearing in view.
        using var form = new PairedPrintConfigurationForm(synthetic: true)
        {
            ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new(-32000, -32000)
        };
        form.Show();
        // Uses the outer form size, so the border and title bar are included.
        using var bitmap = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
        bitmap.Save(path, ImageFormat.Png);
    });

    private async Task LoadConfigurationAsync()
    {
        // The identity and the client are disposed when the try block ends, whether or not the
        // request succeeds.
        try
        {
            using PairedDeviceToken identity = PairedPrintIdentity.Read();
            using HttpClient client = PairedPrintTransport.CreateClient();
            PrintConfiguration loaded = await new PairedPrintTransport(client).ConfigurationAsync(identity);
            // Set only after the server has answered, so a failed load leaves deviceId at
            // Guid.Empty.
            deviceId = identity.DeviceId;
            Fill(loaded);
        }
        catch (Exception error)
        {
            // After a failure configuration stays null, so Save refuses with
            // PAIRED_PRINT_NOT_APPROVED.
            status.Text = "Конфигурация недоступна: " + Code(error);
            Refuse(error);
        }
    }

    private void Fill(PrintConfiguration loaded)
    {
        configuration = loaded;
        // Each row's Tag keeps its PrintBindingChoice for SaveAsync; an empty list leaves nothing
        // selected, and Save refuses with PAIRED_PRINT_BINDING_REQUIRED.
        bindings.Items.Clear();
        foreach (PrintBindingChoice choice in loaded.Bindings)
            bindings.Items.Add(new ListViewItem([choice.OwnerName, choice.AccountName, choice.WarehouseName]) { Tag = choice });
        if (bindings.Items.Count > 0) bindings.Items[0].Selected = true;
        status.Text = loaded.Configured
            ? "Конфигурация одобрена. Принтер очереди на сервере: " + loaded.QueuePrinter
            : "Конфигурация печати ещё не одобрена на сервере: сохранение недоступно.";
    }

    private string LabelPrinter() => labelPrinter.SelectedItem as string
        ?? throw new PrintAgentConfigurationException("PAIRED_PRINT_PRINTER_REQUIRED");

    /// <summary>
    /// Returns null for the no-printer entry at index 0 and the chosen name otherwise.
    /// </summary>
    private string? DocumentPrinter() => documentPrinter.SelectedIndex > 0 ? documentPrinter.SelectedItem as string : null;

    private bool Confirm(string question) =>
        MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    private void TestLabel()
    {
        try
        {
            // Throws before asking when no label printer is chosen; the false that Run returns for
            // a declined question is ignored.
            string printer = LabelPrinter();
            LocalPrinterTest.Run(() => Confirm($"Напечатать тестовую этикетку на «{printer}»?"),
                label => WindowsImagePrinter.Print(printer, label));
        }
        catch (Exception error) { Refuse(error); }
    }

    private void TestDocument()
    {
        try
        {
            // The A4 test needs an explicit document printer, whereas Save treats it as optional.
            string printer = DocumentPrinter()
                ?? throw new PrintAgentConfigurationException("PAIRED_DOCUMENT_PRINTER_REQUIRED");
            LocalDocumentTest.Run(() => Confirm($"Напечатать тестовую страницу A4 на «{printer}»?"),
                pages => WindowsDocumentPrinter.Print(printer, pages));
        }
        catch (Exception error) { Refuse(error); }
    }

    private async Task SaveAsync()
    {
        // The button stays disabled for the whole run so a second click cannot start an
        // overlapping save; finally re-enables it.
        save.Enabled = false;
        UseWaitCursor = true;
        try
        {
            // The worker revokes a binding whose configuration is not approved.
            if (configuration is not { Configured: true, QueuePrinter: string queue })
                throw new PrintAgentConfigurationException("PAIRED_PRINT_NOT_APPROVED");
            // Exactly one row must be selected, and its Tag must hold a binding choice.
            if (bindings.SelectedItems.Count != 1 || bindings.SelectedItems[0].Tag is not PrintBindingChoice choice)
                throw new PrintAgentConfigurationException("PAIRED_PRINT_BINDING_REQUIRED");
            string printer = LabelPrinter();
            string? document = DocumentPrinter();
            // For example, label P1 with document P1 is rejected, while document none gives null,
            // which never equals the non-null label name.
            if (document == printer)
                throw new PrintAgentConfigurationException("PAIRED_PRINT_SETTINGS_REJECTED");
            // The queue printer is stored only when it differs from the label printer: server
            // queue P1 with label P1 gives null, and with label P2 gives P1.
            var binding = new PairedPrintBinding(choice.OwnerId, choice.AccountId, printer, choice.WarehouseId,
                queue == printer ? null : queue, document);
            using WindowsIdentity user = WindowsIdentity.GetCurrent();
            // EnsureQuiescent is passed as a callback rather than called here; an unknown process
            // path becomes an empty string.
            await PairedPrintStartup.EnableAsync(Environment.ProcessPath ?? "", Path.Combine(Root, "paired-settings.json"),
                binding, new PairedPrintStartup.WindowsTasks(), EnsureQuiescent,
                () => Task.Delay(TimeSpan.FromSeconds(2)), user.User!.Value);
            // Reached only when EnableAsync completed without throwing; any failure goes to Refuse
            // instead.
            MessageBox.Show(this, "Настройки сохранены, печать запущена.", Text, MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception error) { Refuse(error); }
        finally
        {
            UseWaitCursor = false;
            save.Enabled = true;
        }
    }

    /// <summary>Refuses while the worker still holds its single-instance mutex or a print or document receipt
    /// of this device is still pending.</summary>
    private void EnsureQuiescent()
    {
        // Opened or created without initial ownership; WaitOne(0) only probes and never blocks.
        using (var mutex = new Mutex(false, WorkerMutex))
        {
            bool free;
            try { free = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { free = true; }
            if (!free) throw new InvalidOperationException("PRINT_WORKER_RUNNING");
            // Released at once so this check never keeps the worker from acquiring the mutex
            // later.
            mutex.ReleaseMutex();
        }
        var protector = PairedPrintIdentity.ReceiptProtector();
        // A readable receipt in any subfolder of this device's receipt folders refuses the save.
        foreach (string directory in ReceiptDirectories("paired-receipts"))
            if (new PairedPrintReceiptStore(directory, protector).Read() is not null)
                throw new InvalidOperationException("PRINT_PENDING_RECEIPT");
        foreach (string directory in ReceiptDirectories("paired-document-receipts"))
            if (new PairedDocumentReceiptStore(directory, protector).Read() is not null)
                throw new InvalidOperationException("PRINT_PENDING_RECEIPT");
    }

    private IEnumerable<string> ReceiptDirectories(string kind)
    {
        // Format N gives 32 hex digits without hyphens; only subfolders at any depth are returned,
        // not the device folder itself, and none when it is missing.
        string device = Path.Combine(Root, kind, deviceId.ToString("N"));
        return Directory.Exists(device) ? Directory.GetDirectories(device, "*", SearchOption.AllDirectories) : [];
    }

    /// <summary>
    /// Known agent exceptions show their error code, and anything else shows its message.
    /// </summary>
    private static string Code(Exception error) => error switch
    {
        PrintAgentConfigurationException configurationError => configurationError.ErrorCode,
        PrintAgentProtocolException protocolError => protocolError.ErrorCode,
        _ => error.Message
    };

    private void Refuse(Exception error) =>
        MessageBox.Show(this, Code(error), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
