/*
 * Screens every request to the local agent before the rest of the pipeline sees it. It puts
 * cache-off and browser-hardening headers on the response, then rejects any request not made over
 * loopback under the expected Host, any request with a query string, and any path or method
 * missing from a fixed table. API calls other than health must also come from the agent's own
 * origin with a marker header, and each POST must declare a bounded JSON body. Exceptions thrown
 * further down become a fixed-schema JSON error; selected withdrawal and places failures keep
 * their own code with status 409.
 */
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using JalvaRa.Workstation.Agent.Services;
using Microsoft.AspNetCore.Http;
using JalvaRa.Shared.Devices;

namespace JalvaRa.Workstation.Agent.Security;

internal sealed class LoopbackSecurityMiddleware(RequestDelegate next, LoopbackSecurityOptions options)
{
    /// <summary>
    /// Maps each exact, case-sensitive path to the one method it accepts. "/workplace" without the
    /// trailing slash, or a HEAD request to a GET route, gets 404 ROUTE_REJECTED.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedRoutes =
        new(StringComparer.Ordinal)
        {
            ["/v1/health"] = HttpMethods.Get,
            ["/v1/workplace/status"] = HttpMethods.Post,
            ["/v1/workplace/binding"] = HttpMethods.Post,
            ["/v1/workplace/confirm"] = HttpMethods.Post,
            ["/v1/workplace/wake-print"] = HttpMethods.Post,
            ["/workplace/"] = HttpMethods.Get,
            ["/workplace/index.html"] = HttpMethods.Get,
            ["/workplace/app.js"] = HttpMethods.Get,
            ["/v1/places/context"] = HttpMethods.Post,
            ["/v1/places/directory"] = HttpMethods.Post,
            ["/v1/withdrawals/context"] = HttpMethods.Post,
            ["/v1/withdrawals/places"] = HttpMethods.Post,
            ["/v1/withdrawals/submit"] = HttpMethods.Post,
            ["/withdrawals/"] = HttpMethods.Get,
            ["/withdrawals/index.html"] = HttpMethods.Get,
            ["/withdrawals/app.js"] = HttpMethods.Get,
            ["/places/"] = HttpMethods.Get,
            ["/places/index.html"] = HttpMethods.Get,
            ["/places/app.js"] = HttpMethods.Get,
            ["/v1/state"] = HttpMethods.Get,
            ["/v1/device-pairing/state"] = HttpMethods.Post,
            ["/v1/device-pairing/start"] = HttpMethods.Post,
            ["/v1/device-pairing/poll"] = HttpMethods.Post,
            ["/v1/device-pairing/configure-print"] = HttpMethods.Post,
            ["/pairing/"] = HttpMethods.Get,
            ["/pairing/index.html"] = HttpMethods.Get,
            ["/pairing/app.js"] = HttpMethods.Get,
            ["/pairing/styles.css"] = HttpMethods.Get,
            ["/v1/chz/browser-auth/context"] = HttpMethods.Post,
            ["/v1/chz/browser-auth/organizations"] = HttpMethods.Post,
            ["/v1/policy/apply"] = HttpMethods.Post,
            ["/v1/tenant/select"] = HttpMethods.Post,
            ["/v1/certificate/select"] = HttpMethods.Post,
            ["/v1/session/start"] = HttpMethods.Post,
            ["/v1/session/end"] = HttpMethods.Post,
            ["/v1/chz/browser-auth/begin"] = HttpMethods.Post,
            ["/v1/chz/browser-auth/complete"] = HttpMethods.Post,
            ["/v1/chz/probes/mods-list"] = HttpMethods.Post,
            ["/v1/chz/probes/participants"] = HttpMethods.Post,
            ["/v1/chz/verification/mock/validate"] = HttpMethods.Post,
            ["/chz-auth/"] = HttpMethods.Get,
            ["/chz-auth/index.html"] = HttpMethods.Get,
            ["/chz-auth/app.js"] = HttpMethods.Get,
            ["/chz-auth/certificate-agent.js"] = HttpMethods.Get,
            ["/chz-auth/styles.css"] = HttpMethods.Get,
            ["/chz-auth/vendor/cadesplugin_api.js"] = HttpMethods.Get,
            ["/chz-auth/assets/jalvara-mark.svg"] = HttpMethods.Get,
        };

    /// <summary>
    /// API calls from the pages must carry this header with the value "1". A plain navigation or a
    /// cross-site form cannot add a custom header, so the header's presence marks the pages' own
    /// scripts.
    /// </summary>
    private const string RequestMarkerHeader = "X-VELRINIX-Agent-Request";
    private const string ExpectedRequestMarker = "1";

    public async Task InvokeAsync(HttpContext context)
    {
        // The headers are applied first so that even the early rejections below carry them.
        ApplyResponseHeaders(context.Response, context.Request.Path);
        try
        {
            if (context.Connection.LocalIpAddress is null ||
                !context.Connection.LocalIpAddress.Equals(IPAddress.Loopback) ||
                context.Connection.RemoteIpAddress is null ||
                !context.Connection.RemoteIpAddress.Equals(IPAddress.Loopback))
            {
                await WriteErrorAsync(context, 403, "LOOPBACK_REQUIRED");
                return;
            }

            if (!context.Request.Host.HasValue ||
                !string.Equals(
                    context.Request.Host.Value,
                    options.ExpectedHost,
                    StringComparison.Ordinal))
            {
                await WriteErrorAsync(context, 400, "HOST_REJECTED");
                return;
            }

            // No route takes URL parameters, so any query string ends the request.
            if (context.Request.QueryString.HasValue)
            {
                await WriteErrorAsync(context, 400, "QUERY_REJECTED");
                return;
            }

            var path = context.Request.Path.Value;
            if (path is null ||
                !AllowedRoutes.TryGetValue(path, out var method) ||
                !string.Equals(context.Request.Method, method, StringComparison.Ordinal))
            {
                await WriteErrorAsync(context, 404, "ROUTE_REJECTED");
                return;
            }

            // Health and the static page files are exempt because a navigation or health probe
            // sends no marker. Every other allowed route is an API call.
            if (!string.Equals(path, "/v1/health", StringComparison.Ordinal) &&
                !IsStaticBrowserAuthRoute(path) &&
                !ValidateLocalApiRequest(context.Request))
            {
                await WriteErrorAsync(context, 403, "ORIGIN_REJECTED");
                return;
            }

            // Only the declared shape is checked here. If the body fails to parse downstream, the
            // JsonException handler below answers 400 JSON_INVALID.
            if (HttpMethods.IsPost(context.Request.Method) && !ValidateJsonBody(context.Request))
            {
                await WriteErrorAsync(context, 415, "JSON_BODY_REQUIRED");
                return;
            }

            await next(context);
        }
        catch (Exception error)
            when (DocumentFailureCode(context.Request.Path, error) is not null)
        {
            // The filter runs before the stack unwinds and catches only the listed withdrawal and
            // places failures; any other exception falls to the handlers below in order. If the
            // response has already started, its status and headers can't change, so the error goes
            // unreported.
            if (!context.Response.HasStarted)
            {
                // Clear also drops the headers set at the start, so they are applied again before
                // the error is written.
                context.Response.Clear();
                ApplyResponseHeaders(context.Response, context.Request.Path);
                await WriteErrorAsync(context, 409, DocumentFailureCode(context.Request.Path, error)!);
            }
        }
        catch (BadHttpRequestException)
        {
            if (!context.Response.HasStarted)
            {
                context.Response.Clear();
                ApplyResponseHeaders(context.Response, context.Request.Path);
                await WriteErrorAsync(context, 400, "REQUEST_INVALID");
            }
        }
        catch (JsonException)
        {
            if (!context.Response.HasStarted)
            {
                context.Response.Clear();
                ApplyResponseHeaders(context.Response, context.Request.Path);
                await WriteErrorAsync(context, 400, "JSON_INVALID");
            }
        }
        catch (Exception)
        {
            // Any other failure becomes a 500 whose body reveals nothing about the exception.
            if (!context.Response.HasStarted)
            {
                context.Response.Clear();
                ApplyResponseHeaders(context.Response, context.Request.Path);
                await WriteErrorAsync(context, 500, "INTERNAL_ERROR");
            }
        }
    }

    /// <summary>
    /// Exposes a code only for paths under /v1/withdrawals or /v1/places, and only for the listed
    /// codes. For example, a TrueApiSessionVaultException with Code
    /// "TRUE_API_SESSION_NOT_AVAILABLE" on /v1/withdrawals/submit yields that code. The same
    /// exception on /v1/session/start yields null and is left to the later handlers.
    /// </summary>
    private static string? DocumentFailureCode(PathString path, Exception error)
    {
        if (!path.StartsWithSegments("/v1/withdrawals") &&
            !path.StartsWithSegments("/v1/places"))
        {
            return null;
        }

        return error switch
        {
            TrueApiSessionVaultException
            {
                Code: "CHZ_SESSION_AUTHORITY_CHECK_REQUIRED" or
                    "TRUE_API_SESSION_NOT_AVAILABLE" or
                    "WITHDRAWAL_SIGNER_SESSION_MISMATCH"
            } vaultError
                => vaultError.Code,
            PolicyBootstrapException
            {
                Code: "DEVICE_NOT_PAIRED" or "DEVICE_TOKEN_FILE_REJECTED"
            } pairingError
                => pairingError.Code,
            _ => null,
        };
    }

    private bool ValidateLocalApiRequest(HttpRequest request)
    {
        return request.Headers.TryGetValue("Origin", out var origin) &&
               origin.Count == 1 &&
               string.Equals(origin[0], options.ExpectedOrigin, StringComparison.Ordinal) &&
               request.Headers.TryGetValue("Sec-Fetch-Site", out var fetchSite) &&
               fetchSite.Count == 1 &&
               string.Equals(fetchSite[0], "same-origin", StringComparison.Ordinal) &&
               request.Headers.TryGetValue(RequestMarkerHeader, out var marker) &&
               marker.Count == 1 &&
               string.Equals(
                   marker[0],
                   ExpectedRequestMarker,
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Content-Type must be exactly "application/json", so adding a charset parameter fails. Any
    /// Transfer-Encoding header is refused. The declared Content-Length must be 1 to 16,384: 16,384
    /// passes, while 16,385, zero or an absent length returns 415.
    /// </summary>
    private static bool ValidateJsonBody(HttpRequest request)
    {
        if (!string.Equals(
                request.ContentType,
                "application/json",
                StringComparison.Ordinal) ||
            request.Headers.ContainsKey("Transfer-Encoding") ||
            request.ContentLength is null or <= 0 or > LoopbackSecurityOptions.MaximumRequestBodyBytes)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// This test runs only on paths already found in AllowedRoutes, so it exempts just the listed
    /// page files.
    /// </summary>
    private static bool IsStaticBrowserAuthRoute(string path)
    {
        return path.StartsWith("/chz-auth/", StringComparison.Ordinal) ||
               path.StartsWith("/pairing/", StringComparison.Ordinal) ||
               path.StartsWith("/withdrawals/", StringComparison.Ordinal) ||
               path.StartsWith("/places/", StringComparison.Ordinal) ||
               path.StartsWith("/workplace/", StringComparison.Ordinal);
    }

    // The CryptoPro signing extensions whose scripts the signing pages load.
    private const string SigningExtensionScriptSources =
        " chrome-extension://epebfcehmdedogndhlcacafjaacknbcm chrome-extension://iifchhfnnmpdbibifmljnfjhpififfog chrome-extension://pfhgbfnnjiafkhfdkmpiflachepdcjod";

    private static void ApplyResponseHeaders(
        HttpResponse response,
        PathString requestPath)
    {
        response.Headers["Cache-Control"] = "no-store, no-cache, max-age=0, must-revalidate";
        response.Headers["Pragma"] = "no-cache";
        response.Headers["Expires"] = "0";
        // This first policy lets the signing pages load their own scripts and the extension
        // scripts. Every other path, including all /v1 routes, gets a policy that allows no
        // content.
        response.Headers["Content-Security-Policy"] =
            requestPath.StartsWithSegments("/chz-auth") ||
            requestPath.StartsWithSegments("/pairing") ||
            requestPath.StartsWithSegments("/withdrawals")
                ? "default-src 'none'; script-src 'self'" + SigningExtensionScriptSources + "; style-src 'self'; connect-src 'self'; img-src 'self'; font-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'; worker-src 'none'; manifest-src 'none'"
                : "default-src 'none'; frame-ancestors 'none'; base-uri 'none'; form-action 'none'; object-src 'none'";
        response.Headers["Referrer-Policy"] = "no-referrer";
        response.Headers["X-Content-Type-Options"] = "nosniff";
        response.Headers["X-Frame-Options"] = "DENY";
        // The embeddable page folders override the first policy. X-Frame-Options is removed,
        // frame-ancestors takes VelrinixServerAddresses.FrameAncestors, and extension scripts stay
        // only for /chz-auth and /withdrawals. As a result the longer policy above survives only
        // on /pairing.
        if (requestPath.StartsWithSegments("/places") ||
            requestPath.StartsWithSegments("/withdrawals") ||
            requestPath.StartsWithSegments("/chz-auth") ||
            requestPath.StartsWithSegments("/workplace"))
        {
            response.Headers.Remove("X-Frame-Options");
            response.Headers["Content-Security-Policy"] =
                "default-src 'none'; script-src 'self'" +
                (requestPath.StartsWithSegments("/chz-auth") || requestPath.StartsWithSegments("/withdrawals")
                    ? SigningExtensionScriptSources
                    : "") +
                "; style-src 'self'; connect-src 'self'; img-src 'self'; frame-ancestors " +
                VelrinixServerAddresses.FrameAncestors +
                "; base-uri 'none'; form-action 'none'; object-src 'none'";
        }
        // Only the withdrawal pages give up opener isolation, so they can keep a link to a
        // cross-origin opener or popup.
        response.Headers["Cross-Origin-Opener-Policy"] = requestPath.StartsWithSegments("/withdrawals")
            ? "unsafe-none"
            : "same-origin";
        response.Headers["Cross-Origin-Resource-Policy"] = "same-origin";
        response.Headers["Permissions-Policy"] =
            "camera=(), microphone=(), geolocation=(), payment=(), usb=()";
    }

    /// <summary>
    /// The code is the only part of the error body that varies; Retryable and SecretValuesExposed
    /// are fixed to false.
    /// </summary>
    private static async Task WriteErrorAsync(
        HttpContext context,
        int statusCode,
        string code)
    {
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsJsonAsync(new SafeErrorResponse(
            "velrinix.workstation-agent.error.v1",
            code,
            Retryable: false,
            SecretValuesExposed: false));
    }

    private sealed record SafeErrorResponse(
        string Schema,
        string Code,
        bool Retryable,
        bool SecretValuesExposed);
}
