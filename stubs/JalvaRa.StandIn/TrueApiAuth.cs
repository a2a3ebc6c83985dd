// Stand-in for the True API's sign-in and power-of-attorney registry (https://markirovka.crpt.ru/api/v3/true-api/
// and its sandbox https://markirovka.sandbox.crptech.ru/api/v3/true-api/): auth/key issues a challenge it remembers;
// auth/simpleSignIn takes an attached signature (stubs/cadesplugin_api.js format) that must cover that challenge,
// once, by a fixture certificate of the organisation asked for, and issues a token; mrd/delegation/search answers
// for the token's signer: an ACTIVE power of attorney over the certificate's validity when the fixture says the
// signer is a representative (requiresMchd), none otherwise.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using static JalvaRa.StandIn.Body;

namespace JalvaRa.StandIn;

internal sealed class TrueApiAuth(ChzCertificateFixture fixture)
{
    private const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";
    private readonly ConcurrentDictionary<Guid, (string Data, DateTimeOffset ExpiresAt)> challenges = new();
    private readonly ConcurrentDictionary<string, (ChzCertificate Signer, DateTimeOffset ExpiresAt)> tokens = new();

    internal void Map(RouteGroupBuilder host)
    {
        host.MapGet("/api/v3/true-api/auth/key", () =>
        {
            Guid uuid = Guid.NewGuid();
            string data = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 30);
            challenges[uuid] = (data, DateTimeOffset.UtcNow.AddMinutes(5));
            return Results.Json(new { uuid, data });
        });
        host.MapPost("/api/v3/true-api/auth/simpleSignIn", SignIn);
        host.MapPost("/api/v3/true-api/mrd/delegation/search", Search);
    }

    // { uuid, data: attached signature, unitedToken?, inn? } -> { uuidToken, expireDate }
    private IResult SignIn(JsonElement body)
    {
        if (!Guid.TryParse(Text(body, "uuid"), out Guid uuid) || !challenges.TryRemove(uuid, out var challenge) ||
            challenge.ExpiresAt < DateTimeOffset.UtcNow)
            return Error(401, "challenge unknown, used or expired");
        ChzCertificate? signer = fixture.Signer(Text(body, "data"), challenge.Data);
        if (signer is null)
            return Error(401, "the signature does not cover the challenge");
        if (Text(body, "inn") is { } inn && inn != fixture.Organization.OrganisationInn)
            return Error(403, "the signer does not belong to this organisation");
        string token = Guid.NewGuid().ToString("D");
        DateTimeOffset expires = DateTimeOffset.UtcNow.AddHours(10);
        tokens[token] = (signer, expires);
        return Results.Json(new { uuidToken = token, expireDate = expires.UtcDateTime.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture) });
    }

    // Whether the request carries a live token that this stand-in issued.
    internal bool Issued(HttpRequest http) =>
        http.Headers.Authorization.ToString() is { } authorization && authorization.StartsWith("Bearer ", StringComparison.Ordinal) &&
        tokens.TryGetValue(authorization["Bearer ".Length..], out var session) && session.ExpiresAt >= DateTimeOffset.UtcNow;

    // Bearer token; { organisationInn: number, onlyActive } -> { results: [{ organisationInn, status, startDate, endDate }] }
    private IResult Search(HttpRequest http, JsonElement body)
    {
        string authorization = http.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) ||
            !tokens.TryGetValue(authorization["Bearer ".Length..], out var session) || session.ExpiresAt < DateTimeOffset.UtcNow)
            return Error(401, "token unknown or expired");
        if (!body.TryGetProperty("organisationInn", out JsonElement inn) || inn.ValueKind != JsonValueKind.Number)
            return Error(400, "organisationInn required");
        var results = session.Signer.RequiresMchd && inn.GetRawText() == fixture.Organization.OrganisationInn
            ? new[]
            {
                new
                {
                    organisationInn = fixture.Organization.OrganisationInn, status = "ACTIVE",
                    startDate = session.Signer.ValidFrom.UtcDateTime.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture),
                    endDate = session.Signer.ValidTo.UtcDateTime.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture)
                }
            }
            : [];
        return Results.Json(new { results });
    }

    private static IResult Error(int status, string message) => Results.Json(new { error_message = message }, statusCode: status);
}
