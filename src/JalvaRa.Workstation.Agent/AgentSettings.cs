/*
 * Holds the workstation agent's settings with their defaults and loads them from JSON, refusing a
 * port outside the loopback range or a server address that is not allowed.
 */
using JalvaRa.Shared.Devices;
using JalvaRa.Workstation.Agent.Security;

namespace JalvaRa.Workstation.Agent;

// agent-settings.json in LocalApplicationData/JalvaRa/WorkstationAgent/.
internal sealed record AgentSettings(
    int Port = 28765,
    string ServerUrl = "https://primary.server.example/",
    string WorkstationId = "",
    bool VerificationWorkerEnabled = false,
    int VerificationPollSeconds = 5,
    string DeviceTokenFilePath = "",
    bool DevicePairingEnabled = true,
    bool PlaceDirectoryEnabled = false,
    bool DocumentSubmissionEnabled = false,
    bool PolicyBootstrapEnabled = false,
    bool TrueApiProductionEnabled = false)
{
    /// <summary>
    /// LocalApplicationData is created if missing; inside this record, Directory means this
    /// property, not System.IO.Directory.
    /// </summary>
    internal static string Directory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "JalvaRa",
        "WorkstationAgent");

    internal static string FilePath => Path.Combine(Directory, "agent-settings.json");

    internal Uri ServerBaseAddress => new(ServerUrl, UriKind.Absolute);

    internal static AgentSettings Load(string path)
    {
        // A missing file yields the defaults, which are still validated; properties absent from
        // the JSON take the constructor defaults.
        var settings = File.Exists(path)
            ? JsonSerializer.Deserialize<AgentSettings>(File.ReadAllBytes(path), JsonSerializerOptions.Web)
            : new AgentSettings();
        // A JSON literal null deserializes to null and is rejected, just like a bad port or
        // address.
        if (settings is null ||
            settings.Port is < LoopbackSecurityOptions.MinimumPort or > LoopbackSecurityOptions.MaximumPort ||
            !VelrinixServerAddresses.IsAllowed(settings.ServerUrl))
        {
            throw new InvalidOperationException("AGENT_SETTINGS_REJECTED");
        }

        return settings;
    }
}
