/*
 * Holds one print job lease as read from or written to JSON. The JSON names differ from some
 * property names, such as legalEntityId for Owner and externalOrderId for Order. The first eleven
 * values are required. The trailing artifact, warehouse and size values have defaults, so a
 * payload can omit them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalvaRa.PrintAgent;

/// <summary>
/// When System.Text.Json binds through this constructor, a missing optional field takes its
/// parameter default. Warehouse and AssemblyId become Guid.Empty, ArtifactKind becomes
/// "order_sticker", and the rest become null.
/// </summary>
internal sealed record PairedPrintLease(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("legalEntityId")] Guid Owner,
    [property: JsonPropertyName("marketplaceAccountId")] Guid Account,
    [property: JsonPropertyName("jobId")] Guid JobId,
    [property: JsonPropertyName("leaseToken")] Guid LeaseToken,
    [property: JsonPropertyName("workstationId")] string Workstation,
    [property: JsonPropertyName("printerName")] string Printer,
    [property: JsonPropertyName("externalOrderId")] string Order,
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("payloadBase64")] string Payload,
    [property: JsonPropertyName("markingCodeIncluded")] bool MarkingCodeIncluded,
    [property: JsonPropertyName("warehouseId")] Guid Warehouse = default,
    [property: JsonPropertyName("artifactKind")] string ArtifactKind = "order_sticker",
    [property: JsonPropertyName("marketplaceSupplyId")] string? SupplyId = null,
    [property: JsonPropertyName("artifactScopeId")] string? ArtifactScopeId = null,
    [property: JsonPropertyName("postingNumber")] string? PostingNumber = null,
    [property: JsonPropertyName("packageId")] string? PackageId = null,
    [property: JsonPropertyName("assemblyId")] Guid AssemblyId = default,
    [property: JsonPropertyName("widthMm")] int? WidthMm = null,
    [property: JsonPropertyName("heightMm")] int? HeightMm = null)
{
    /// <summary>
    /// Returns a fixed marker instead of the record's default text, which would list every value.
    /// Logging or interpolating a lease therefore shows no lease token, payload or identifiers.
    /// </summary>
    public override string ToString() => "[PAIRED PRINT LEASE]";
}
