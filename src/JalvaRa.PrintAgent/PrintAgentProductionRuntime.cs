/*
 * Holds a print job lease read from JSON and a receipt that pairs that lease with its print
 * outcome. Both records replace the default ToString with fixed text, so logging either one prints
 * no field values.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalvaRa.PrintAgent;

/// <summary>
/// Several JSON names differ from the property names: legalEntityId fills Owner,
/// marketplaceAccountId fills Account, and workstationId fills Workstation.
/// </summary>
internal sealed record PairedDocumentLease
(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("legalEntityId")] Guid Owner,
    [property: JsonPropertyName("marketplaceAccountId")] Guid Account,
    [property: JsonPropertyName("warehouseId")] Guid Warehouse,
    [property: JsonPropertyName("jobId")] Guid JobId,
    [property: JsonPropertyName("leaseToken")] Guid LeaseToken,
    [property: JsonPropertyName("workstationId")] string Workstation,
    [property: JsonPropertyName("documentKind")] string DocumentKind,
    [property: JsonPropertyName("orderReference")] string OrderReference,
    [property: JsonPropertyName("media")] string Media,
    [property: JsonPropertyName("pages")] string[] Pages)
{
    public override string ToString() => "[PAIRED DOCUMENT LEASE]";
}

internal sealed record PairedDocumentReceipt
(
    PairedDocumentLease Lease,
    string State,
    bool Printed,
    bool Retryable,
    string SafeCode)
{
    /// <summary>
    /// Because the receipt holds the lease, this fixed text also keeps the lease's fields out of
    /// any logged receipt.
    /// </summary>
    public override string ToString() => "[PROTECTED DOCUMENT RECEIPT]";
}
