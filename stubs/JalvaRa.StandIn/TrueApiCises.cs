// Stand-in for the True API's marking-code check (https://markirovka.crpt.ru/api/v3/true-api/cises/check) and for
// what ЧЗ knows of each code, which an operator states at /admin/true-api/codes. A code nobody stated is not valid.
// Only a token that auth/simpleSignIn issued may ask.
using System.Collections.Concurrent;
using System.Text.Json;

namespace JalvaRa.StandIn;

internal sealed class TrueApiCises(TrueApiAuth auth)
{
    private readonly ConcurrentDictionary<string, bool> codes = new(StringComparer.Ordinal);

    internal void Map(RouteGroupBuilder host)
    {
        host.MapPost("/api/v3/true-api/cises/check", (HttpRequest http, JsonElement body) =>
        {
            if (!auth.Issued(http))
                return Results.Json(new { error_message = "unauthorized" }, statusCode: 401);
            if (!body.TryGetProperty("codes", out JsonElement list) || list.GetArrayLength() != 1)
                return Results.Json(new { error_message = "one code expected" }, statusCode: 400);
            return Results.Json(new { result = codes.GetValueOrDefault(list[0].GetString() ?? ""), quantity = 1 });
        });
        host.MapPost("/admin/true-api/codes", (JsonElement body) =>
        {
            string code = body.GetProperty("code").GetString() ?? "";
            codes[code] = body.GetProperty("valid").GetBoolean();
            return Results.Json(new { code, valid = codes[code] });
        });
    }
}
