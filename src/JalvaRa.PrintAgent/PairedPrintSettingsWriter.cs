/*
 * Saves a paired print binding as JSON in four steps: write a uniquely named temporary file,
 * validate it with PairedPrintEntryPoint.ReadBinding, back up any existing file, then move the
 * temporary file over the target.
 */
using System.Text.Json;

namespace JalvaRa.PrintAgent;

/// <summary>Writes the paired worker's settings exactly as <see cref="PairedPrintEntryPoint.ReadBinding"/>
/// reads them; a binding it would refuse leaves the old file as it was.</summary>
internal static class PairedPrintSettingsWriter
{
    internal static void Save(string path, PairedPrintBinding binding)
    {
        // A root path has no directory name and is rejected.
        string directory = Path.GetDirectoryName(path)
            ?? throw new PrintAgentConfigurationException("PAIRED_PRINT_SETTINGS_REJECTED");
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target's folder, so the final move stays within it.
        string temporary = path + ".pending-" + Guid.NewGuid().ToString("N");
        try
        {
            // Schema v2 is used only when a document printer is set; absent printers are written
            // as JSON null.
            File.WriteAllText(temporary, JsonSerializer.Serialize(new
            {
                schema = binding.DocumentPrinter is null
                    ? "jalvara.paired-print-settings.v1" : "jalvara.paired-print-settings.v2",
                enabled = true,
                owner = binding.Owner,
                account = binding.Account,
                printer = binding.Printer,
                warehouse = binding.Warehouse,
                queuePrinter = binding.QueuePrinter,
                documentPrinter = binding.DocumentPrinter
            }));
            // If this throws, the target stays untouched and finally deletes the temporary file.
            PairedPrintEntryPoint.ReadBinding(temporary);
            if (File.Exists(path))
            {
                // Only the newest backup is kept: earlier ones are deleted before the current file
                // is copied to a UTC, millisecond-stamped name.
                foreach (string old in Directory.GetFiles(directory, Path.GetFileName(path) + ".backup-*"))
                    File.Delete(old);
                File.Copy(path, path + ".backup-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }
}
