using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace JalvaRa.Workstation.Agent.Services;

// What this workplace holds locally: the print worker's scheduled task and the print agent's anchor.
internal static class LocalWorkplaceStatus
{
    internal const string WorkerTaskName = "JalvaRa Print Agent Worker";

    internal sealed record PrintAnchor(Guid DeviceId, Guid PreviousDeviceId, Guid SlotId);

    // The print agent's paired-settings.json, as PairedPrintEntryPoint.ReadBinding reads it.
    internal static string PrintSettingsPath => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
        "JalvaRa", "PrintAgent", "paired-settings.json");

    // Only the agent's own print-agent/app/JalvaRa.PrintAgent.exe, started as the paired worker.
    internal static bool MatchesWorker(string command, string arguments, string expectedExecutable) =>
        string.Equals(command, expectedExecutable, StringComparison.OrdinalIgnoreCase)
        && arguments == "--paired-worker";

    // Whether the scheduled task runs this agent's paired worker; null where the task is missing.
    internal static bool? ReadWorkerCurrent(string taskName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new InvalidOperationException())!;
        service.Connect();
        string xml;
        try
        {
            xml = (string)service.GetFolder("\\").GetTask(taskName).Xml;
        }
        catch (Exception error) when (error is FileNotFoundException or COMException)
        {
            return null;
        }

        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var actions = XDocument.Parse(xml).Descendants(ns + "Exec").ToArray();
        return actions.Length == 1 && MatchesWorker(
            (string?)actions[0].Element(ns + "Command") ?? "",
            (string?)actions[0].Element(ns + "Arguments") ?? "",
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "print-agent", "app", "JalvaRa.PrintAgent.exe")));
    }

    // The owner, account and warehouse of a settings file the paired worker accepts; null otherwise.
    internal static PrintAnchor? ReadPrintAnchor(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(path), JsonSerializerOptions.Web);
        return settings is { Schema: "jalvara.paired-print-settings.v1" or "jalvara.paired-print-settings.v2", Enabled: true }
            && settings.Owner != Guid.Empty && settings.Account != Guid.Empty && settings.Warehouse != Guid.Empty
            && settings.Schema.EndsWith(".v1", StringComparison.Ordinal) == (settings.DocumentPrinter is null)
                ? new PrintAnchor(settings.Owner, settings.Account, settings.Warehouse)
                : null;
    }

    private sealed record Settings(
        string? Schema, bool Enabled, Guid Owner, Guid Account, Guid Warehouse, string? DocumentPrinter);
}
