/*
 * Talks to the configured print server for a paired workstation. It picks the server address from
 * a local settings file, claims label and document leases, checks each claimed lease against the
 * workstation's binding and its image payload, and reports how each job ended. A lease returned by
 * ClaimAsync or ClaimDocumentAsync has already been validated, and the matching Complete call
 * re-checks the same scope before posting the outcome. Every network call first confirms that the
 * client's base address is allowed, then sends a bearer-authenticated POST and reads the reply
 * through a size-capped reader. Response bytes are cleared once parsed, and failures surface as
 * PrintAgentProtocolException carrying a fixed code string.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using JalvaRa.Printing;
using JalvaRa.Shared.Devices;

namespace JalvaRa.PrintAgent;

/// <summary>Claims paired-device print and document leases and verifies their payloads before
/// they are released for printing.</summary>
internal sealed class PairedPrintTransport
{
    /// <summary>
    /// Options for label leases. Property names must match exactly, nesting is capped at 8 levels,
    /// and any JSON member with no matching property fails deserialization instead of being
    /// ignored.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = false,
        MaxDepth = 8,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Options for the configuration reply. Web defaults make names case-insensitive camelCase,
    /// unlike the other two option sets, while unknown members are still rejected and depth is
    /// capped at 5.
    /// </summary>
    static readonly JsonSerializerOptions ConfigurationJson = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 5
    };
    /// <summary>
    /// Options for document leases: case-sensitive names, no unknown members, and nesting capped at
    /// 6 levels.
    /// </summary>
    static readonly JsonSerializerOptions DocumentJson = new()
    {
        PropertyNameCaseInsensitive = false,
        MaxDepth = 6,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Sent as the X-VELRINIX-Print-Protocol header on document requests. Label requests send their
    /// own fixed value from Request.
    /// </summary>
    internal const string DocumentProtocol = "document-a4-v1";
    /// <summary>
    /// Shared by every call. Relative request paths resolve against its BaseAddress, which
    /// RequireTarget checks before each request.
    /// </summary>
    readonly HttpClient http;

    public PairedPrintTransport(HttpClient client)
    {
        // The client is taken as given. Its base address is not checked here but on each call
        // through RequireTarget.
        http = client;
    }

    /// <summary>Client with proxies, redirects, cookies and decompression disabled, bound to the
    /// configured server.</summary>
    internal static HttpClient CreateClient()
    {
        // Redirects, cookies, proxies and automatic decompression are turned off, so each reply
        // comes straight from the base address and its bytes are exactly what Read counts against
        // its cap.
        HttpClient client = new(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            AutomaticDecompression = DecompressionMethods.None
        });
        // Set once here, so the relative paths built by Request and DocumentRequest all go to this
        // server.
        client.BaseAddress = ConfiguredServer();
        // Applies to every send on this client, including the larger document claims.
        client.Timeout = TimeSpan.FromSeconds(15);
        return client;
    }

    /// <summary>
    /// Resolves the server from the agent settings file, falling back to the primary address when
    /// the file is absent, larger than 16 KiB, unreadable, not a JSON object, or holds a serverUrl
    /// that is not a string or is not allowed.
    /// </summary>
    internal static Uri ConfiguredServer()
    {
        try
        {
            string appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string settingsPath = Path.Combine(appDataDirectory, "JalvaRa", "PrintAgent", "agent-settings.json");
            // The settings file may be rewritten before it is read, so the lookup below sees the
            // migrated content. Only the fact of the migration is logged.
            if (VelrinixServerAddresses.MigrateSettingsFile(settingsPath))
                Console.WriteLine(DateTimeOffset.Now.ToString("O") + " PRINT_AGENT_SERVER_ADDRESS_MIGRATED velrinix.printserver.example -> ffm.printserver.example");
            // The 16 * 1024 byte cap keeps a large file from being parsed. An oversized file is
            // treated like a missing one.
            if (File.Exists(settingsPath) && new FileInfo(settingsPath).Length <= 16 * 1024)
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(settingsPath));
                // Returns only when serverUrl passes IsAllowed, and the result is still passed
                // through Migrate before use.
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    &&
                    document.RootElement.TryGetProperty("serverUrl", out JsonElement element)
                    && element.ValueKind == JsonValueKind.String
                    && VelrinixServerAddresses.IsAllowed(element.GetString()))
                    return VelrinixServerAddresses.Migrate(new Uri(element.GetString()!, UriKind.Absolute));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        // Reached when nothing usable was found or when an IO, access or JSON error was swallowed
        // above.
        return VelrinixServerAddresses.Primary;
    }

    /// <summary>
    /// Guards every network call against a client whose base address is not on the allowed list,
    /// including clients built elsewhere rather than by CreateClient.
    /// </summary>
    void RequireTarget()
    {
        if (!VelrinixServerAddresses.IsAllowed(http.BaseAddress))
            throw Failure("PAIRED_PRINT_SERVER_REJECTED");
    }

    /// <summary>
    /// Asks the server for the next label job for this binding. Returns null on 204 No Content,
    /// meaning nothing to print, and otherwise returns a lease that has passed ValidateLease.
    /// </summary>
    internal async Task<PairedPrintLease?> ClaimAsync(PairedDeviceToken identity, PairedPrintBinding binding,
        CancellationToken ct = default)
    {
        // Target and binding are checked before any request is built, so an invalid binding never
        // reaches the server.
        RequireTarget();
    ValidateBinding(binding);
    using HttpRequestMessage request = Request("claim", identity,
        new { schema = "jalvara.paired-print-claim.v1",
            workstationId = identity.WorkstationId,
            organizationId = binding.Owner,
            marketplaceAccountId = binding.Account,
            localWarehouseId = binding.Warehouse,
            acceptSupplyQr = true
        });
        // Tells the server which media this agent can print, based on whether the binding has a
        // document printer.
        request.Headers.Add("X-VELRINIX-Print-Media", MediaSupport(binding));
        using HttpResponseMessage response = await http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, ct);
        // The status is handed to PairedPrintRecovery.CheckStatus before the 204 and 200 checks
        // below.
        PairedPrintRecovery.CheckStatus(response.StatusCode);
        if (response.StatusCode == HttpStatusCode.NoContent)
            return null;
        if (response.StatusCode != HttpStatusCode.OK)
            throw Failure("PAIRED_PRINT_CLAIM_REJECTED");
        // Label bodies are capped at 6 MiB, enough room for a base64 payload whose decoded size
        // ValidateLease limits to 4 MiB.
        byte[] body = await Read(response.Content, 6 * 1024 * 1024, ct);
        try
        {
            // A literal JSON null deserializes to null and is reported with the same invalid-lease
            // code as malformed JSON.
            PairedPrintLease lease = JsonSerializer.Deserialize<PairedPrintLease>(body, Json)
                ?? throw Failure("PAIRED_PRINT_LEASE_INVALID");
            ValidateLease(identity, binding, lease);
            return lease;
        }
        catch (JsonException) { throw Failure("PAIRED_PRINT_LEASE_INVALID"); }
        finally { CryptographicOperations.ZeroMemory(body); }
    }

    /// <summary>
    /// Claims the next document job for this binding. It follows the same flow as ClaimAsync, but
    /// uses the document endpoint, a 24 MiB cap and full page validation.
    /// </summary>
    internal async Task<PairedDocumentLease?> ClaimDocumentAsync(PairedDeviceToken identity, PairedPrintBinding binding,
        CancellationToken ct = default)
    {
        RequireTarget();
        ValidateBinding(binding);
        using HttpRequestMessage request = DocumentRequest("claim", identity, new
        {
            schema = "jalvara.paired-document-claim.v1",
            workstationId = identity.WorkstationId,
            organizationId = binding.Owner,
            marketplaceAccountId = binding.Account,
            localWarehouseId = binding.Warehouse
        });
        request.Headers.Add("X-VELRINIX-Print-Media", MediaSupport(binding));
        using HttpResponseMessage response = await http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, ct);
        // Checked before CheckStatus, so a server without the document endpoint yields a distinct
        // unsupported code instead of a generic rejection.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
            throw Failure("PAIRED_DOCUMENTS_UNSUPPORTED");
        PairedPrintRecovery.CheckStatus(response.StatusCode);
        if (response.StatusCode == HttpStatusCode.NoContent)
            return null;
        if (response.StatusCode != HttpStatusCode.OK)
            throw Failure("PAIRED_DOCUMENT_CLAIM_REJECTED");
        // 24 MiB leaves room for up to four base64 pages, each limited to 4 MiB once decoded.
        byte[] body = await Read(response.Content, 24 * 1024 * 1024, ct);
        try
        {
            PairedDocumentLease lease = JsonSerializer.Deserialize<PairedDocumentLease>(body, DocumentJson)
                ?? throw Failure("PAIRED_DOCUMENT_LEASE_INVALID");
            // true requests page checking. The lease must carry one to four valid page images.
            ValidateDocumentLease(identity, binding, lease, true);
            return lease;
        }
        catch (JsonException) { throw Failure("PAIRED_DOCUMENT_LEASE_INVALID"); }
        finally { CryptographicOperations.ZeroMemory(body); }
    }

    /// <summary>
    /// Reports a document job's outcome. printed and retryable cannot both be true, and safeCode,
    /// when given, must be at most 128 characters with no control characters. Unlike CompleteAsync,
    /// it may be null on failure.
    /// </summary>
    internal async Task CompleteDocumentAsync(PairedDeviceToken identity, PairedPrintBinding binding,
        PairedDocumentLease lease, bool printed, bool retryable, string? safeCode, CancellationToken ct)
    {
        RequireTarget();
    ValidateBinding(binding);
    // Passing false means the lease must arrive with an empty Pages array; a lease still holding
    // its pages is rejected here.
    ValidateDocumentLease(identity, binding, lease, false);
    if ((printed && retryable) || (safeCode != null && (safeCode.Length > 128 || safeCode.Any(char.IsControl))))
        throw Failure("PAIRED_DOCUMENT_COMPLETION_INVALID");
        using HttpRequestMessage request = DocumentRequest("complete", identity, new
        {
            schema = "jalvara.paired-document-completion.v1",
            workstationId = identity.WorkstationId,
            organizationId = binding.Owner,
            documentJobId = lease.JobId,
            leaseToken = lease.LeaseToken,
            printed,
            retryable,
            safeStatusCode = safeCode,
            localWarehouseId = binding.Warehouse,
            marketplaceAccountId = binding.Account
        });
        using HttpResponseMessage response = await http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, ct);
        PairedPrintRecovery.CheckStatus(response.StatusCode);
        if (response.StatusCode != HttpStatusCode.OK)
            throw Failure("PAIRED_DOCUMENT_COMPLETION_REJECTED");
        // A completion reply is capped at 4096 bytes.
        byte[] body = await Read(response.Content, 4096, ct);
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            // The echoed state must match the outcome sent. For example, printed=false with
            // retryable=true expects "RetryPending", while both false expect "Failed".
            if (root.GetProperty("schema").GetString()
                    != "jalvara.paired-document-completion.v1"
                || root.GetProperty("jobId").GetGuid() != lease.JobId
                || root.GetProperty("state").GetString() != (printed ? "Printed" : retryable ? "RetryPending" : "Failed"))
                throw Failure("PAIRED_DOCUMENT_COMPLETION_INVALID");
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException)
        {
            // Missing properties, wrong value kinds and unparsable GUIDs all end here with one
            // code, as does malformed JSON.
            throw Failure("PAIRED_DOCUMENT_COMPLETION_INVALID");
        }
        finally { CryptographicOperations.ZeroMemory(body); }
    }

    /// <summary>
    /// Builds a POST under the documents path with a JSON body, the device token as bearer
    /// credential, a request marker header and the document protocol header.
    /// </summary>
    static HttpRequestMessage DocumentRequest(string operation, PairedDeviceToken identity, object body)
    {
        HttpRequestMessage request = new(HttpMethod.Post,
            "api/v1/devices/print/documents/" + operation);
        request.Content = JsonContent.Create(body);
        request.Headers.Authorization = new("Bearer", identity.Encode());
        request.Headers.Add("X-VELRINIX-Request", "1");
        request.Headers.Add("X-VELRINIX-Print-Protocol", DocumentProtocol);
        return request;
    }

    /// <summary>
    /// Accepts a non-blank name of at most 256 characters with no control characters.
    /// </summary>
    internal static bool DocumentPrinterName(string value)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= 256 && !value.Any(char.IsControl);

    /// <summary>
    /// Checks that a document lease belongs to this workstation and binding and has an accepted
    /// kind, media and order reference. When withPages is true, it also decodes and checks every
    /// page image.
    /// </summary>
    internal static void ValidateDocumentLease(PairedDeviceToken identity, PairedPrintBinding binding,
        PairedDocumentLease lease, bool withPages)
    {
        // Scope errors use a different code from payload errors. The order reference must be 1 to
        // 64 characters drawn from ASCII letters, digits and the characters - . : _
        if (lease.Schema != "jalvara.paired-document-lease.v1"
            || lease.Owner != binding.Owner || lease.Account != binding.Account
            || lease.Warehouse != binding.Warehouse || lease.Workstation != identity.WorkstationId
            || lease.JobId == Guid.Empty || lease.LeaseToken == Guid.Empty
            || lease.DocumentKind != "cdek_waybill"
            || lease.Media is not ("a4" or "thermal")
            || string.IsNullOrWhiteSpace(lease.OrderReference) || lease.OrderReference.Length > 64
            || !lease.OrderReference.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_')
            || lease.Pages == null)
        {
            throw Failure("PAIRED_DOCUMENT_LEASE_SCOPE_REJECTED");
        }
        if (!withPages)
        {
            if (lease.Pages.Length != 0)
                throw Failure("PAIRED_DOCUMENT_LEASE_INVALID");
            return;
        }
        // Page count must be 1 to 4. Thermal media allows exactly one page, and A4 media requires
        // the binding to have a valid document printer name.
        if (lease.Pages.Length is < 1 or > 4
            || (lease.Media == "thermal" && lease.Pages.Length != 1)
            || (lease.Media == "a4" && !DocumentPrinterName(binding.DocumentPrinter!)))
        {
            throw Failure("PAIRED_DOCUMENT_LEASE_INVALID");
        }
        foreach (string page in lease.Pages)
        {
            byte[] payload;
            // Any page that is not valid base64 rejects the whole lease.
            try { payload = Convert.FromBase64String(page); }
            catch (FormatException) { throw Failure("PAIRED_DOCUMENT_LEASE_INVALID"); }
            try
            {
                // A4 pages go through A4PageValidator. Thermal pages must decode through FromPng
                // with 200 and must not report Office.
                bool valid = lease.Media == "a4"
                    ? A4PageValidator.IsValid(payload)
                    : PrintRasterMedia.FromPng(payload, 200) is { Office: false };
                // Re-encoding must reproduce the page text exactly, which rejects inputs that
                // decode but are not written in the encoder's exact form. Decoded pages over 4 MiB
                // are also refused.
                if (payload.Length > 4 * 1024 * 1024
                    || Convert.ToBase64String(payload) != page
                    || !valid)
                    throw Failure("PAIRED_DOCUMENT_LEASE_INVALID");
            }
            finally { CryptographicOperations.ZeroMemory(payload); }
        }
    }

    /// <summary>
    /// Fetches this workstation's print configuration and rejects it unless every binding is
    /// complete and unique.
    /// </summary>
    internal async Task<PrintConfiguration> ConfigurationAsync(PairedDeviceToken identity, CancellationToken ct = default)
    {
        RequireTarget();
        using HttpRequestMessage request = Request("configuration", identity, new { schema = "jalvara.paired-print-configuration.v1", workstationId = identity.WorkstationId });
        using HttpResponseMessage response = await http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, ct);
        PairedPrintRecovery.CheckStatus(response.StatusCode);
        if (response.StatusCode != HttpStatusCode.OK)
            throw Failure("PAIRED_PRINT_CONFIGURATION_UNAVAILABLE");
        // The configuration reply is capped at 64 KiB.
        byte[] body = await Read(response.Content, 64 * 1024, ct);
        try
        {
            // A literal JSON null is turned into a JsonException, so it is reported as invalid
            // configuration by the catch below.
            PrintConfiguration configuration = JsonSerializer.Deserialize<PrintConfiguration>(body, ConfigurationJson)
                ?? throw new JsonException();
            // QueuePrinter is required only when Configured is set. At most 64 bindings are
            // allowed, each with non-empty IDs and valid names, and no two bindings may share the
            // same owner, account and warehouse triple.
            if (configuration.Schema != "jalvara.paired-print-configuration.v1"
                || configuration.Bindings == null
                || configuration.Bindings.Length > 64
                || configuration.Configured && !Name(configuration.QueuePrinter)
                || configuration.Bindings.Any(b => b == null
                    || b.OwnerId == Guid.Empty || b.AccountId == Guid.Empty || b.WarehouseId == Guid.Empty
                    || b.ErpWarehouseId == Guid.Empty || !Name(b.OwnerName) || !Name(b.AccountName)
                    || !Name(b.WarehouseName))
                || configuration.Bindings.Select(b => (b.OwnerId, b.AccountId, b.WarehouseId)).Distinct().Count()
                    != configuration.Bindings.Length)
                throw Failure("PAIRED_PRINT_CONFIGURATION_INVALID");
            return configuration;
        }
        catch (JsonException) { throw Failure("PAIRED_PRINT_CONFIGURATION_INVALID"); }
        finally { CryptographicOperations.ZeroMemory(body); }
    }

    /// <summary>
    /// Same rule as DocumentPrinterName and BoundedText with a 256 limit, but it also accepts a
    /// null input, which it rejects.
    /// </summary>
    static bool Name(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= 256 && !value.Any(char.IsControl);

    /// <summary>
    /// Reports a label job's outcome. Whenever printed is false or retryable is true, a safeCode of
    /// 1 to 128 non-control characters is mandatory.
    /// </summary>
    internal async Task CompleteAsync(PairedDeviceToken identity, PairedPrintBinding binding, PairedPrintLease lease,
        bool printed, bool retryable, string? safeCode = null, CancellationToken ct = default)
    {
        RequireTarget();
        ValidateBinding(binding);
        ValidateIdentity(identity, binding, lease);
        if ((!printed || retryable) && (safeCode == null || safeCode.Length > 128 || safeCode.Any(char.IsControl)))
            throw Failure("PAIRED_PRINT_COMPLETION_INVALID");
        using HttpRequestMessage request = Request(lease.ArtifactKind == "ozon_package_label" ? "ozon/complete" : "complete", identity, new
        {
            schema = "jalvara.paired-print-completion.v1",
            workstationId = identity.WorkstationId,
            organizationId = binding.Owner,
            printJobId = lease.JobId,
            leaseToken = lease.LeaseToken,
            printed,
            retryable,
            safeStatusCode = safeCode,
            localWarehouseId = binding.Warehouse,
            marketplaceAccountId = binding.Account
        });
        using HttpResponseMessage response = await http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, ct);
    PairedPrintRecovery.CheckStatus(response.StatusCode);
        // A 409 Conflict whose small body carries the superseded code gets its own failure. Any
        // other non-200 status, including other conflicts, is a generic rejection.
        if (response.StatusCode == HttpStatusCode.Conflict && await IsSupersededAsync(response.Content, ct))
            throw Failure("PAIRED_PRINT_LEASE_SUPERSEDED");
        if (response.StatusCode != HttpStatusCode.OK)
            throw Failure("PAIRED_PRINT_COMPLETION_REJECTED");
        byte[] body = await Read(response.Content, 4096, ct);
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            // The reply must echo the schema, the job ID and the state implied by printed and
            // retryable, using the same mapping as document completion.
            if (root.GetProperty("schema").GetString()
                    != "jalvara.paired-print-completion.v1"
                || root.GetProperty("jobId").GetGuid() != lease.JobId
                || root.GetProperty("state").GetString() != (printed ? "Printed" : retryable ? "RetryPending" : "Failed"))
                throw Failure("PAIRED_PRINT_COMPLETION_INVALID");
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException)
        {
            throw Failure("PAIRED_PRINT_COMPLETION_INVALID");
        }
        finally { CryptographicOperations.ZeroMemory(body); }
    }

    /// <summary>
    /// Builds a label-job POST under the jobs path. It differs from DocumentRequest only in the
    /// path prefix and the protocol header value.
    /// </summary>
    static HttpRequestMessage Request(string operation, PairedDeviceToken identity, object body)
    {
        HttpRequestMessage request = new(HttpMethod.Post,
            "api/v1/devices/print/jobs/" + operation);
        request.Content = JsonContent.Create(body);
        request.Headers.Authorization = new("Bearer", identity.Encode());
        request.Headers.Add("X-VELRINIX-Request", "1");
        request.Headers.Add("X-VELRINIX-Print-Protocol", "ozon-package-v1");
        return request;
    }

    /// <summary>
    /// Owner and account must be non-empty, and Printer must be a non-blank name of at most 256
    /// characters with no control characters. Warehouse may be empty here.
    /// </summary>
    static void ValidateBinding(PairedPrintBinding binding)
    {
        if (binding.Owner == Guid.Empty || binding.Account == Guid.Empty
            || string.IsNullOrWhiteSpace(binding.Printer) || binding.Printer.Length > 256
            || binding.Printer.Any(char.IsControl))
            throw Failure("PAIRED_PRINT_BINDING_INVALID");
    }

    /// <summary>
    /// Checks that a label lease matches this workstation and binding. It then requires exactly one
    /// artifact shape to hold, each with its own pattern of which order, supply, scope and Ozon
    /// fields are set.
    /// </summary>
    static void ValidateIdentity(PairedDeviceToken identity, PairedPrintBinding binding,
        PairedPrintLease lease)
    {
        // Warehouse is compared only when the binding names one. The lease printer must equal the
        // queue printer when set, or the binding printer otherwise.
        if (lease.Schema != "jalvara.paired-print-lease.v1"
            || lease.Owner != binding.Owner || lease.Account != binding.Account
            || lease.Workstation != identity.WorkstationId
            || (binding.Warehouse != Guid.Empty && lease.Warehouse != binding.Warehouse)
            || lease.Printer != (binding.QueuePrinter ?? binding.Printer)
            || lease.JobId == Guid.Empty || lease.LeaseToken == Guid.Empty)
        {
            throw Failure("PAIRED_PRINT_LEASE_SCOPE_REJECTED");
        }
        // An order sticker carries an order of up to 128 characters and no supply or scope IDs.
        bool orderSticker = lease.ArtifactKind == "order_sticker"
            && BoundedText(lease.Order, 128) && lease.SupplyId == null && lease.ArtifactScopeId == null;
        // A supply QR carries a supply ID that the scope ID must repeat exactly.
        bool supplyQr = lease.ArtifactKind == "supply_qr"
            && lease.Order == null && BoundedText(lease.SupplyId, 256)
            && lease.ArtifactScopeId == lease.SupplyId;
        // A cargo-place QR carries a supply ID and its own scope ID, each up to 256 characters.
        bool cargoPlaceQr = lease.ArtifactKind == "cargo_place_qr"
            && lease.Order == null && BoundedText(lease.SupplyId, 256)
            && BoundedText(lease.ArtifactScopeId, 256);
        // An Ozon package label uses none of the order, supply or scope fields. It needs an
        // assembly ID, a non-empty warehouse, a package ID, and a posting number limited to ASCII
        // letters, digits and - . : _
        bool ozonPackageLabel = lease.ArtifactKind == "ozon_package_label"
            && lease.Order == null && lease.SupplyId == null && lease.ArtifactScopeId == null
            && lease.AssemblyId != Guid.Empty
            && BoundedText(lease.PostingNumber, 128)
            && lease.PostingNumber!.All(c => char.IsAsciiLetterOrDigit(c)
                || c is '-' or '.' or ':' or '_')
            && BoundedText(lease.PackageId, 128)
            && lease.Warehouse != Guid.Empty;
        bool artifactScope = orderSticker || supplyQr || cargoPlaceQr || ozonPackageLabel;
        // Ozon-only fields appearing on any other kind void the match, even when that kind's own
        // checks passed.
        if (lease.ArtifactKind != "ozon_package_label"
            && (lease.PostingNumber != null || lease.PackageId != null || lease.AssemblyId != Guid.Empty))
            artifactScope = false;
        // Size fields are optional, but if either is present the lease must be an order sticker
        // with both set to 40 by 30. A width of 40 with no height is rejected.
        if ((lease.WidthMm != null || lease.HeightMm != null)
            && (lease.ArtifactKind != "order_sticker" || lease.WidthMm != 40 || lease.HeightMm != 30))
        {
            artifactScope = false;
        }
        if (!artifactScope)
        {
            throw Failure("PAIRED_PRINT_LEASE_SCOPE_REJECTED");
        }
    }

    /// <summary>
    /// Null, blank, over-length or control-character text fails.
    /// </summary>
    internal static bool BoundedText(string? value, int maximum)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(char.IsControl);

    /// <summary>
    /// Runs the scope checks, then requires a PNG payload with MarkingCodeIncluded false, decodes
    /// it, and validates the image for the artifact kind.
    /// </summary>
    static void ValidateLease(PairedDeviceToken identity, PairedPrintBinding binding, PairedPrintLease lease)
    {
        ValidateIdentity(identity, binding, lease);
        if (lease.Format != "png" || lease.MarkingCodeIncluded || string.IsNullOrEmpty(lease.Payload))
            throw Failure("PAIRED_PRINT_LEASE_INVALID");
        byte[] payload;
        try { payload = Convert.FromBase64String(lease.Payload); }
        catch (FormatException) { throw Failure("PAIRED_PRINT_LEASE_INVALID"); }
        try
        {
            // Ozon labels must decode through FromPng with 203, and Office media is accepted only
            // when the binding has a document printer. Other kinds go through PngStickerValidator.
            bool valid = lease.ArtifactKind == "ozon_package_label"
                ? PrintRasterMedia.FromPng(payload, 203) is { } media
                    && (!media.Office || binding.DocumentPrinter != null)
                : PngStickerValidator.IsValid(payload);
            // Same size limit and canonical re-encoding check as document pages.
            if (payload.Length > 4 * 1024 * 1024
                || Convert.ToBase64String(payload) != lease.Payload
                || !valid)
                throw Failure("PAIRED_PRINT_LEASE_INVALID");
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// A binding without a document printer advertises thermal only.
    /// </summary>
    static string MediaSupport(PairedPrintBinding binding)
        => binding.DocumentPrinter == null ? "thermal-v1" : "office-and-thermal-v1";

    /// <summary>
    /// Reads the body into a new array, failing with PAIRED_PRINT_RESPONSE_TOO_LARGE when the
    /// declared length or the bytes actually read exceed maximum.
    /// </summary>
    static async Task<byte[]> Read(HttpContent content, int maximum, CancellationToken ct)
    {
        // A declared Content-Length over the cap fails before anything is read. A missing length
        // skips this check, and the loop below enforces the cap.
        if (content.Headers.ContentLength > maximum)
            throw Failure("PAIRED_PRINT_RESPONSE_TOO_LARGE");

        await using Stream stream = await content.ReadAsStreamAsync(ct);
        using MemoryStream result = new();
        byte[] buffer = new byte[8192];
        try
        {
            while (true)
            {
                int read = await stream.ReadAsync(buffer, ct);
                if (read == 0) break;
                // The check runs before each write. With maximum 4096, a first read of 4096 bytes
                // passes, and any further byte then throws.
                if (result.Length + read > maximum)
                    throw Failure("PAIRED_PRINT_RESPONSE_TOO_LARGE");
                result.Write(buffer, 0, read);
            }
            // ToArray returns a separate copy, which callers clear themselves. The stream's own
            // buffer is cleared below.
            return result.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
            // Clears the MemoryStream's internal buffer, including any bytes written before an
            // exception.
            if (result.TryGetBuffer(out ArraySegment<byte> written))
                CryptographicOperations.ZeroMemory(written.AsSpan());
        }
    }

    /// <summary>Reads a small error body and reports whether it carries the superseded-lease
    /// code.</summary>
    static async Task<bool> IsSupersededAsync(HttpContent content, CancellationToken ct)
    {
        try
        {
            // The 1024-byte cap means a larger error body makes Read throw, which is caught below
            // and treated as not superseded.
            byte[] body = await Read(content, 1024, ct);
            using JsonDocument document = JsonDocument.Parse(body);
            // Only an object whose string "code" property equals the superseded code returns true.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("code", out JsonElement value)
                && value.ValueKind == JsonValueKind.String
                && value.GetString() == "PAIRED_PRINT_LEASE_SUPERSEDED";
        }
        catch (Exception exception) when (exception is JsonException or PrintAgentProtocolException)
        {
            // An unreadable or oversized error body counts as not superseded, so the caller falls
            // through to the generic rejection.
            return false;
        }
    }

    /// <summary>
    /// Every failure in this class is raised through here as a protocol exception carrying only its
    /// code.
    /// </summary>
    static PrintAgentProtocolException Failure(string code) => new(code);
}

/// <summary>Checks the PNG signature and that the image header has A4 page dimensions in
/// either orientation.</summary>
internal static class A4PageValidator
{
    /// <summary>
    /// Reads the first chunk's width and height as big-endian 32-bit integers at offsets 16 and 20.
    /// At least 33 bytes are required, and the chunk type at offset 12 must be IHDR.
    /// </summary>
    internal static bool IsValid(ReadOnlySpan<byte> png)
    {
        // Tolerance is 3% of the expected value. For 1654 that allows differences up to 49.62, so
        // widths from 1605 to 1703 pass.
        static bool Near(int value, int expected) => Math.Abs(value - expected) <= expected * 0.03;
        if (png.Length < 33 || !png[..8].SequenceEqual(
                new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
            || !png.Slice(12, 4).SequenceEqual("IHDR"u8))
            return false;
        int width = BinaryPrimitives.ReadInt32BigEndian(png[16..]);
        int height = BinaryPrimitives.ReadInt32BigEndian(png[20..]);
        // Either orientation is accepted, as long as both sides match within tolerance.
        return (Near(width, 1654) && Near(height, 2339))
            || (Near(width, 2339) && Near(height, 1654));
    }
}
