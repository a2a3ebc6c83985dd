/*
 * Builds the agent's settings from VELRINIX_PRINT_AGENT_* environment variables. FromEnvironment
 * reads the raw values and picks a default receipt path. Create then resolves the server URL,
 * checks every field, creates the receipt file's directory and returns a record holding absolute
 * paths. Every rejection throws PrintAgentConfigurationException with one of a few fixed codes and
 * never the offending value. The caller states whether an external order id is required and which
 * worker role, if any, is enabled.
 */
namespace JalvaRa.PrintAgent;

using System.Text.Json;
using JalvaRa.Shared.Devices;

/// <summary>Validated local settings for the Windows print delivery agent.</summary>
internal sealed record PrintAgentSettings(
    Uri ServerUrl,
    string WorkstationId,
    string PrinterName,
    string AgentTokenFilePath,
    string ReceiptFilePath,
    string? ExternalOrderId,
    bool SupplyQrWorker,
    bool WarehouseWorker,
    bool Supervisor)
{
    /// <summary>
    /// Used when the server variable is unset or blank; its AbsoluteUri is still parsed and passed
    /// through IsAllowed like a configured value.
    /// </summary>
    private static readonly Uri AllowedServer = VelrinixServerAddresses.Primary;
    private const string SettingsSchema = "jalvara.print-agent-settings.v1";

    private static readonly JsonSerializerOptions SettingsJsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        MaxDepth = 8,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false
    };

    public static PrintAgentSettings FromEnvironment(
        bool requireExternalOrderId,
        bool supplyQrWorker = false,
        bool warehouseWorker = false,
        bool supervisor = false)
    {
        var configuredServer = Environment.GetEnvironmentVariable("VELRINIX_PRINT_AGENT_SERVER_URL");
        var workstation = Environment.GetEnvironmentVariable("VELRINIX_PRINT_AGENT_WORKSTATION_ID");
        var printer = Environment.GetEnvironmentVariable("VELRINIX_PRINT_AGENT_PRINTER_NAME");
        var explicitTokenPath = Environment.GetEnvironmentVariable("VELRINIX_PRINT_AGENT_TOKEN_FILE");
        var configuredReceiptPath = Environment.GetEnvironmentVariable("VELRINIX_PRINT_AGENT_RECEIPT_FILE")?.Trim();
        var externalOrderId = Environment.GetEnvironmentVariable("VELRINIX_PRINT_AGENT_EXTERNAL_ORDER_ID");
        // An unset or blank value falls back to JalvaRa\PrintAgent\pending-receipt.json under the
        // user's local application data folder, which Create makes if it is missing.
        var receiptPath = string.IsNullOrWhiteSpace(configuredReceiptPath)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalvaRa",
                "PrintAgent",
                "pending-receipt.json")
            : configuredReceiptPath;

        return Create(
            configuredServer,
            workstation,
            printer,
            explicitTokenPath,
            receiptPath,
            externalOrderId,
            requireExternalOrderId,
            supplyQrWorker,
            warehouseWorker,
            supervisor);
    }

    /// <summary>
    /// The server URL is checked first, then all field rules, and only after both pass is anything
    /// written to disk.
    /// </summary>
    private static PrintAgentSettings Create(
        string? configuredServer,
        string? workstationValue,
        string? printerValue,
        string? tokenPathValue,
        string receiptPath,
        string? externalOrderIdValue,
        bool requireExternalOrderId,
        bool supplyQrWorker,
        bool warehouseWorker,
        bool supervisor)
    {
        // A configured value is trimmed and passed through Migrate; the result must parse as an
        // absolute URI and satisfy IsAllowed, or PRINT_AGENT_SERVER_NOT_ALLOWED is thrown.
        if (!Uri.TryCreate(
                string.IsNullOrWhiteSpace(configuredServer)
                    ? AllowedServer.AbsoluteUri
                    : VelrinixServerAddresses.Migrate(configuredServer.Trim()),
                UriKind.Absolute,
                out var serverUrl) ||
            !VelrinixServerAddresses.IsAllowed(serverUrl))
        {
            throw new PrintAgentConfigurationException("PRINT_AGENT_SERVER_NOT_ALLOWED");
        }

        var workstationId = workstationValue?.Trim();
        var printerName = printerValue?.Trim();
        var agentTokenFilePath = tokenPathValue?.Trim();
        var externalOrderId = externalOrderIdValue?.Trim();
        // Limits: workstation id 1–128 characters and printer name 1–256, neither with control
        // characters; the token path must be fully qualified and name an existing file; the
        // receipt path must be fully qualified.
        if (string.IsNullOrWhiteSpace(workstationId)
            || workstationId.Length > 128
            || workstationId.Any(char.IsControl)
            || string.IsNullOrWhiteSpace(printerName)
            || printerName.Length > 256
            || printerName.Any(char.IsControl)
            || string.IsNullOrWhiteSpace(agentTokenFilePath)
            || !Path.IsPathFullyQualified(agentTokenFilePath)
            || !File.Exists(agentTokenFilePath)
            || string.IsNullOrWhiteSpace(receiptPath)
            || !Path.IsPathFullyQualified(receiptPath)
            || (requireExternalOrderId && !IsValidExternalOrderId(externalOrderId))
            || (!string.IsNullOrEmpty(externalOrderId) && !IsValidExternalOrderId(externalOrderId))
            || new[] { supplyQrWorker, warehouseWorker, supervisor }.Count(enabled => enabled) > 1)
        {
            throw new PrintAgentConfigurationException("PRINT_AGENT_CONFIGURATION_INVALID");
        }

        try
        {
            var fullReceiptPath = Path.GetFullPath(receiptPath);
            var directory = Path.GetDirectoryName(fullReceiptPath);
            // A root path such as C:\ has no parent directory and is rejected.
            if (string.IsNullOrWhiteSpace(directory))
                throw new PrintAgentConfigurationException("PRINT_AGENT_CONFIGURATION_INVALID");
            // CreateDirectory also returns info for a folder that already exists, so the link
            // check below covers existing folders too.
            var info = Directory.CreateDirectory(directory);
            // The receipt's parent directory must not be a symbolic link, junction or other
            // reparse point.
            if (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new PrintAgentConfigurationException("PRINT_AGENT_RECEIPT_PATH_UNSAFE");
            return new PrintAgentSettings(
                serverUrl,
                workstationId,
                printerName,
                Path.GetFullPath(agentTokenFilePath),
                fullReceiptPath,
                externalOrderId,
                supplyQrWorker,
                warehouseWorker,
                supervisor);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are translated here; a PrintAgentConfigurationException
            // thrown inside the try passes through with its own code.
            throw new PrintAgentConfigurationException("PRINT_AGENT_RECEIPT_PATH_UNAVAILABLE");
        }
    }

    /// <summary>
    /// Callers trim first; the value must be non-blank, at most 128 characters and free of control
    /// characters.
    /// </summary>
    private static bool IsValidExternalOrderId(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length <= 128
        && value.All(character => !char.IsControl(character));

    private sealed record LocalPrintAgentSettings(
        [property: System.Text.Json.Serialization.JsonPropertyName("schema")] string Schema,
        [property: System.Text.Json.Serialization.JsonPropertyName("workstationId")] string WorkstationId,
        [property: System.Text.Json.Serialization.JsonPropertyName("printerName")] string PrinterName,
        [property: System.Text.Json.Serialization.JsonPropertyName("tokenFile")] string TokenFile,
        [property: System.Text.Json.Serialization.JsonPropertyName("receiptFile")] string ReceiptFile,
        [property: System.Text.Json.Serialization.JsonPropertyName("serverUrl")] string ServerUrl);
}
