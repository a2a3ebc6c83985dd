using System.Text.Json.Serialization;

namespace JalvaRa.PrintAgent;

/// <summary>The server's paired-print configuration: whether it is approved, the queue printer and the
/// owner/account/warehouse bindings the workstation may serve.</summary>
internal sealed record PrintConfiguration(
    string Schema,
    [property: JsonPropertyName("approved")] bool Configured,
    string? QueuePrinter,
    PrintBindingChoice[] Bindings);

/// <summary>
/// The JSON names owner, marketplaceAccountId and marketplaceAccountName map to shorter properties.
/// ErpWarehouseId is null when absent.
/// </summary>
internal sealed record PrintBindingChoice(
    [property: JsonPropertyName("owner")] Guid OwnerId,
    string OwnerName,
    [property: JsonPropertyName("marketplaceAccountId")] Guid AccountId,
    [property: JsonPropertyName("marketplaceAccountName")] string AccountName,
    Guid WarehouseId,
    string WarehouseName,
    Guid? ErpWarehouseId = null);
