/*
 * An immutable binding of owner, account and printer, with optional warehouse and printers.
 */
namespace JalvaRa.PrintAgent;

internal sealed record PairedPrintBinding(
    Guid Owner, Guid Account, string Printer, Guid Warehouse = default, string? QueuePrinter = null,
    string? DocumentPrinter = null);
