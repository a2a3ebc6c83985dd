// Shared by the stand-in's endpoints: reading a JSON request body and answering a VELRINIX error code.
using System.Text.Json;

namespace JalvaRa.StandIn;

internal static class Body
{
    internal static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out JsonElement value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    internal static IResult Error(int status, string code) => Results.Json(new { code }, statusCode: status);
}
