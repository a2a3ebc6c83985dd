// Stand-in for the True API's documents and places of business (https://markirovka.crpt.ru/api/v3/true-api/):
// lk/documents/create (a signed LK_RECEIPT withdrawal), doc/list, doc/{number}/info and mods/list; and for the
// participant's places of business as ЧЗ knows them, which an operator registers at /admin/true-api/places.
// A document is accepted only when its detached CMS signature covers its product_document; it is checked at once
// (CHECKED_OK when it names a participant INN and at least one code) and is visible to the bearer token that created it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text.Json;
using static JalvaRa.StandIn.Body;

namespace JalvaRa.StandIn;

internal sealed class TrueApiDocuments
{
    private readonly ConcurrentDictionary<string, Document> documents = new();
    private readonly ConcurrentBag<Place> places = [];

    private sealed record Document(string Number, string Owner, DateTimeOffset DocDate, string Type, string Status, byte[] Payload);

    private sealed record Place(string Inn, string? Kpp, Guid FiasId, string Address, string[] ProductGroups);

    internal void Map(RouteGroupBuilder host)
    {
        var api = host.MapGroup("/api/v3/true-api").AddEndpointFilter(async (context, next) =>
            Owner(context.HttpContext.Request) is null
                ? Results.Json(new { error_message = "unauthorized" }, statusCode: 401)
                : await next(context));
        api.MapPost("/lk/documents/create", Create);
        api.MapGet("/doc/list", (HttpRequest http, DateTimeOffset dateFrom, DateTimeOffset dateTo) => Results.Json(new
        {
            results = documents.Values.Where(d => d.Owner == Owner(http) && d.DocDate >= dateFrom && d.DocDate <= dateTo)
                .OrderBy(d => d.DocDate).Select(d => new { number = d.Number, docDate = d.DocDate, type = d.Type, status = d.Status }),
            nextPage = false
        }));
        api.MapGet("/doc/{number}/info", (HttpRequest http, string number) =>
            documents.TryGetValue(number, out Document? d) && d.Owner == Owner(http)
                ? Results.Json(new
                {
                    number = d.Number, docDate = d.DocDate, type = d.Type, status = d.Status,
                    product_document = Convert.ToBase64String(d.Payload)
                })
                : Results.Json(new { error_message = "document not found" }, statusCode: 404));
        api.MapGet("/mods/list", (string inn) =>
        {
            Place[] found = places.Where(p => p.Inn == inn).ToArray();
            return Results.Json(new
            {
                result = found.Select(p => new { inn = p.Inn, kpp = p.Kpp, fiasId = p.FiasId, address = p.Address, productGroups = p.ProductGroups }),
                total = found.Length,
                nextPage = false
            });
        });
        // Operator: { inn, kpp?, fiasId, address, productGroups? (default ["lp"]) } -> the participant's places.
        host.MapPost("/admin/true-api/places", (JsonElement body) =>
        {
            if (Text(body, "inn") is not { } inn || !Guid.TryParse(Text(body, "fiasId"), out Guid fias) ||
                Text(body, "address") is not { } address)
                return Results.Json(new { error_message = "place invalid" }, statusCode: 400);
            string[] groups = body.TryGetProperty("productGroups", out JsonElement list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(group => group.GetString() ?? "").ToArray() : ["lp"];
            places.Add(new Place(inn, Text(body, "kpp"), fias, address, groups));
            return Results.Json(new { total = places.Count(p => p.Inn == inn) });
        });
    }

    // ?pg=lp, { document_format: MANUAL, product_document, signature, type: LK_RECEIPT } -> the document number (text).
    private IResult Create(HttpRequest http, string pg, JsonElement body)
    {
        byte[] payload;
        try
        {
            payload = Convert.FromBase64String(Text(body, "product_document") ?? "");
            SignedCms cms = new(new ContentInfo(payload), detached: true);
            cms.Decode(Convert.FromBase64String(Text(body, "signature") ?? ""));
            cms.CheckSignature(verifySignatureOnly: true);
        }
        catch (Exception error) when (error is FormatException or CryptographicException)
        {
            return Results.Json(new { error_message = "signature does not cover product_document" }, statusCode: 400);
        }
        if (pg != "lp" || Text(body, "document_format") != "MANUAL" || Text(body, "type") != "LK_RECEIPT")
            return Results.Json(new { error_message = "document invalid" }, statusCode: 400);
        string status;
        try
        {
            JsonElement document = JsonDocument.Parse(payload).RootElement;
            status = Text(document, "inn") is { Length: 10 or 12 } inn && inn.All(char.IsAsciiDigit) &&
                document.GetProperty("products").EnumerateArray().Any() ? "CHECKED_OK" : "CHECKED_NOT_OK";
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return Results.Json(new { error_message = "product_document invalid" }, statusCode: 400);
        }
        string number = Guid.NewGuid().ToString("D");
        documents[number] = new Document(number, Owner(http)!, DateTimeOffset.UtcNow, "LK_RECEIPT", status, payload);
        return Results.Text(number, "text/plain");
    }

    // Documents belong to the bearer token that created them (its SHA-256).
    private static string? Owner(HttpRequest http) =>
        http.Headers.Authorization.ToString() is { Length: > 7 } value && value.StartsWith("Bearer ", StringComparison.Ordinal)
            ? Convert.ToHexString(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(value[7..]))) : null;
}
