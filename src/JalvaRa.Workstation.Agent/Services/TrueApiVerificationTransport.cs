/*
 * Builds a single-code verification request for an upstream JSON HTTP endpoint, sends it, and
 * turns the reply into a Verified, Rejected or Ambiguous result. The contract class hand-escapes
 * the marking code into a {"codes":["..."]} body and parses the reply with a strict forward-only
 * reader that throws on unknown, duplicate or malformed fields. The transport checks its options
 * and the token, lets one call through a one-slot semaphore at a time, and spaces dispatches at
 * least two seconds apart. It reads at most 16 KiB of body. Failures surface as an exception
 * carrying a fixed code string, and request, response and pooled buffers are zeroed after use.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace JalvaRa.Workstation.Agent.Services;

internal static class TrueApiVerificationContract
{
    /// <summary>
    /// Resolved with new Uri(BaseAddress, RelativeEndpoint), which appends it because the
    /// production base address ends in a slash.
    /// </summary>
    internal const string RelativeEndpoint = "cises/check";
    /// <summary>
    /// Upper bound accepted for the reply's quantity field, although the request always carries
    /// exactly one code.
    /// </summary>
    internal const int MaximumCodeCount = 1000;
    internal const int MinimumRequestIntervalSeconds = 2;
    /// <summary>
    /// Enforced twice: while streaming in ReadBoundedAsync, and again at the start of
    /// ParseSingleCodeResponse for any caller.
    /// </summary>
    internal const int MaximumResponseBodyBytes = 16 * 1024;

    /// <summary>
    /// The body is this prefix, then the escaped code, then the suffix, so the code always sits
    /// inside one JSON string.
    /// </summary>
    private static ReadOnlySpan<byte> RequestPrefix => "{\"codes\":[\""u8;
    private static ReadOnlySpan<byte> RequestSuffix => "\"]}"u8;

    /// <summary>
    /// Works in two passes: it sums each byte's escaped width to size the array exactly, then
    /// writes. Example: code A"B gives 11 prefix bytes + 1 + 2 + 1 + 3 suffix bytes = 18. Bytes
    /// above 126 throw, so only ASCII codes are accepted.
    /// </summary>
    internal static byte[] CreateSingleCodeRequest(ReadOnlySpan<byte> markingCode)
    {
        if (markingCode.IsEmpty || markingCode.Length > 512)
            throw new TrueApiVerificationException("TRUE_API_MARKING_CODE_LENGTH_INVALID");

        var totalLength = RequestPrefix.Length + RequestSuffix.Length;
        foreach (var value in markingCode)
            totalLength = checked(totalLength + EncodedByteLength(value));

        // Uninitialized memory is fine because prefix, escaped bytes and suffix fill exactly the
        // length computed from the same widths.
        var result = GC.AllocateUninitializedArray<byte>(totalLength);
        var offset = 0;
        RequestPrefix.CopyTo(result.AsSpan(offset));
        offset += RequestPrefix.Length;
        foreach (var value in markingCode)
            offset += WriteEscapedByte(value, result.AsSpan(offset));
        RequestSuffix.CopyTo(result.AsSpan(offset));
        return result;
    }

    /// <summary>
    /// Accepts only an object with a required boolean "result", an optional "quantity" from 0 to
    /// 1000 and an optional "codes" array of at most one string. Anything else throws. Mapping:
    /// result true with quantity 1 and no codes gives Verified. Result false with quantity 1 and no
    /// codes gives Rejected, as does result false with no quantity and one echoed code equal to the
    /// submitted bytes. Every other accepted shape, for example quantity 0, gives Ambiguous.
    /// </summary>
    internal static TrueApiVerificationResult ParseSingleCodeResponse(
        ReadOnlySpan<byte> responseBody,
        ReadOnlySpan<byte> submittedCode)
    {
        if (responseBody.IsEmpty || responseBody.Length > MaximumResponseBodyBytes)
            throw new TrueApiVerificationException("TRUE_API_RESPONSE_SIZE_INVALID");

        // Malformed JSON makes Read throw JsonException, which propagates as is rather than as
        // TrueApiVerificationException.
        var reader = new Utf8JsonReader(responseBody, new JsonReaderOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 8
        });
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            throw new TrueApiVerificationException("TRUE_API_RESPONSE_INVALID");

        // Null or false here means the field was absent; the final mapping depends on which fields
        // appeared.
        bool? result = null;
        var quantity = default(int?);
        var sawCodesArray = false;
        var codeCount = 0;
        var matchedCode = false;

        // Each branch consumes its property's whole value, so the next Read lands on another
        // property name or on the closing brace.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            if (reader.TokenType != JsonTokenType.PropertyName)
                throw new TrueApiVerificationException("TRUE_API_RESPONSE_INVALID");

            if (reader.ValueTextEquals("result"u8))
            {
                // A second "result" property is rejected rather than overwriting the first.
                if (result.HasValue || !reader.Read() ||
                    reader.TokenType is not (JsonTokenType.True or JsonTokenType.False))
                {
                    throw new TrueApiVerificationException("TRUE_API_RESPONSE_INVALID");
                }

                result = reader.GetBoolean();
            }
            else if (reader.ValueTextEquals("quantity"u8))
            {
                // Rejects repeats, non-numbers, values that TryGetInt32 cannot read, and anything
                // outside 0 to MaximumCodeCount.
                if (quantity.HasValue || !reader.Read() ||
                    reader.TokenType != JsonTokenType.Number ||
                    !reader.TryGetInt32(out var value) || value < 0 || value > MaximumCodeCount)
                {
                    throw new TrueApiVerificationException("TRUE_API_RESPONSE_INVALID");
                }

                quantity = value;
            }
            else if (reader.ValueTextEquals("codes"u8))
            {
                if (sawCodesArray || !reader.Read() || reader.TokenType != JsonTokenType.StartArray)
                    throw new TrueApiVerificationException("TRUE_API_RESPONSE_INVALID");

                sawCodesArray = true;
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    // Any element that is not a string, or any second element, is a scope error,
                    // so a reply about more than one code never counts as a match.
                    if (reader.TokenType != JsonTokenType.String ||
                        ++codeCount > 1)
                    {
                        throw new TrueApiVerificationException("TRUE_API_RESPONSE_SCOPE_INVALID");
                    }

                    // The rented array holds at least 512 bytes. CopyString unescapes into it and
                    // throws ArgumentException if the value does not fit; that case maps to
                    // CODE_INVALID.
                    var buffer = ArrayPool<byte>.Shared.Rent(512);
                    try
                    {
                        var written = reader.CopyString(buffer);
                        // The length check short-circuits. For equal lengths FixedTimeEquals
                        // compares every byte, so timing does not reveal where a difference lies.
                        matchedCode = written == submittedCode.Length &&
                            System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                                buffer.AsSpan(0, written),
                                submittedCode);
                    }
                    catch (ArgumentException)
                    {
                        throw new TrueApiVerificationException("TRUE_API_RESPONSE_CODE_INVALID");
                    }
                    finally
                    {
                        // The whole rented array is wiped before it goes back to the shared pool,
                        // so the echoed code does not linger there.
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer);
                        ArrayPool<byte>.Shared.Return(buffer);
                    }
                }
                if (reader.TokenType != JsonTokenType.EndArray)
                    throw new TrueApiVerificationException("TRUE_API_RESPONSE_INVALID");
            }
            else
            {
                // Any property other than result, quantity or codes is rejected outright rather
                // than skipped.
                throw new TrueApiVerificationException("TRUE_API_RESPONSE_FIELD_UNEXPECTED");
            }
        }

        // Requires the closing brace, no further token after it, and a present "result".
        if (reader.TokenType != JsonTokenType.EndObject || reader.Read() || result is null)
            throw new TrueApiVerificationException("TRUE_API_RESPONSE_INVALID");

        if (result.Value && quantity is 1 && !sawCodesArray)
            return new(TrueApiVerificationOutcome.Verified, "CHZ_CRYPTO_TAIL_VERIFIED");
        if (!result.Value && quantity is 1 && !sawCodesArray)
            return new(TrueApiVerificationOutcome.Rejected, "CHZ_CRYPTO_TAIL_REJECTED");
        if (!result.Value && quantity is null && codeCount == 1 && matchedCode)
            return new(TrueApiVerificationOutcome.Rejected, "CHZ_CRYPTO_TAIL_REJECTED");

        return new(TrueApiVerificationOutcome.Ambiguous, "CHZ_VERIFICATION_RESPONSE_AMBIGUOUS");
    }

    /// <summary>
    /// Must agree byte for byte with WriteEscapedByte, otherwise the array sized in the first pass
    /// would not match what the second pass writes.
    /// </summary>
    private static int EncodedByteLength(byte value)
    {
        if (value >= 32 && value <= 126 && value is not ((byte)'"' or (byte)'\\'))
            return 1;
        if (value < 32)
            return 6;
        if (value is (byte)'"' or (byte)'\\')
            return 2;
        throw new TrueApiVerificationException("TRUE_API_MARKING_CODE_ENCODING_INVALID");
    }

    private static int WriteEscapedByte(byte value, Span<byte> destination)
    {
        if (value is (byte)'"' or (byte)'\\')
        {
            destination[0] = (byte)'\\';
            destination[1] = value;
            return 2;
        }

        if (value < 32)
        {
            destination[0] = (byte)'\\';
            destination[1] = (byte)'u';
            destination[2] = (byte)'0';
            destination[3] = (byte)'0';
            destination[4] = Hex(value >> 4);
            destination[5] = Hex(value & 0xF);
            return 6;
        }

        if (value > 126)
            throw new TrueApiVerificationException("TRUE_API_MARKING_CODE_ENCODING_INVALID");
        destination[0] = value;
        return 1;
    }

    /// <summary>
    /// Maps 0–15 to a lowercase hex digit.
    /// </summary>
    private static byte Hex(int value)
        => (byte)(value < 10 ? '0' + value : 'a' + value - 10);
}

internal sealed record TrueApiVerificationResult(
    TrueApiVerificationOutcome Outcome,
    string SafeResultCode);

/// <summary>
/// The message is constant, so no upstream or input content reaches it; callers distinguish cases
/// by SafeCode.
/// </summary>
internal sealed class TrueApiVerificationException : Exception
{
    internal TrueApiVerificationException(string safeCode)
        : base("The True API verification contract was rejected.")
        => SafeCode = safeCode;

    internal string SafeCode { get; }
}

internal sealed record TrueApiVerificationTransportOptions
{
    /// <summary>
    /// ValidateEnabledOptions requires BaseAddress to equal this value, so any other address
    /// assigned through init fails with CONFIGURATION_INVALID.
    /// </summary>
    internal static readonly Uri ProductionBaseAddress = new("https://markirovka.crpt.ru/api/v3/true-api/", UriKind.Absolute);

    /// <summary>
    /// Defaults to false, so VerifySingleAsync refuses to send until this is set explicitly.
    /// </summary>
    internal bool Enabled { get; init; }
    internal Uri BaseAddress { get; init; } = ProductionBaseAddress;
    /// <summary>
    /// The default of 15 seconds lies inside the 2–30 second range that ValidateEnabledOptions
    /// allows.
    /// </summary>
    internal TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);
}

internal sealed class TrueApiVerificationTransport : IDisposable
{
    private readonly HttpClient httpClient;
    private readonly TrueApiVerificationTransportOptions options;
    private readonly TimeProvider timeProvider;
    private readonly ChzVerificationWorkerTelemetry telemetry;
    /// <summary>
    /// Only one request runs at a time, which also keeps reads and writes of lastDispatchAtUtc
    /// ordered.
    /// </summary>
    private readonly SemaphoreSlim dispatchGate = new(1, 1);
    /// <summary>
    /// Null until the first dispatch. It is stamped just before sending, so failed sends also count
    /// toward the spacing.
    /// </summary>
    private DateTimeOffset? lastDispatchAtUtc;

    internal TrueApiVerificationTransport(
        HttpClient httpClient,
        TrueApiVerificationTransportOptions options,
        TimeProvider timeProvider,
        ChzVerificationWorkerTelemetry telemetry)
    {
        // Dispose disposes this client, so the transport takes ownership of the instance passed
        // in.
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        this.telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
    }

    internal static TrueApiVerificationTransport CreateHardened(
        TrueApiVerificationTransportOptions options,
        TimeProvider timeProvider,
        ChzVerificationWorkerTelemetry telemetry)
    {
        // Redirects, cookies, proxy and decompression are off, and one connection per server is
        // allowed. The redirect setting pairs with the request URI check after the response.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = 1
        };
        return new TrueApiVerificationTransport(
            new HttpClient(handler, disposeHandler: true),
            options,
            timeProvider,
            telemetry);
    }

    /// <summary>
    /// Returns true only if ClassifyFailure maps these seven status codes to the expected strings.
    /// </summary>
    internal static bool RunFixedSelfTest()
    {
        return ClassifyFailure(HttpStatusCode.Unauthorized) == "TRUE_API_AUTH_REQUIRED" &&
            ClassifyFailure(HttpStatusCode.Forbidden) == "TRUE_API_AUTH_REQUIRED" &&
            ClassifyFailure(HttpStatusCode.TooManyRequests) == "TRUE_API_RATE_LIMITED" &&
            ClassifyFailure(HttpStatusCode.BadGateway) == "TRUE_API_RETRYABLE_UPSTREAM_ERROR" &&
            ClassifyFailure(HttpStatusCode.ServiceUnavailable) == "TRUE_API_RETRYABLE_UPSTREAM_ERROR" &&
            ClassifyFailure(HttpStatusCode.GatewayTimeout) == "TRUE_API_RETRYABLE_UPSTREAM_ERROR" &&
            ClassifyFailure(HttpStatusCode.BadRequest) == "TRUE_API_UPSTREAM_REJECTED";
    }

    /// <summary>
    /// Order: validate options and token, wait for the gate, wait out the spacing, build and send,
    /// check the response, read it with a cap, parse, then wipe the buffers.
    /// </summary>
    internal async Task<TrueApiVerificationResult> VerifySingleAsync(
        ReadOnlyMemory<byte> markingCode,
        ReadOnlyMemory<byte> bearerToken,
        CancellationToken cancellationToken)
    {
        ValidateEnabledOptions();
        // The token must be 1–8192 bytes of visible ASCII (33–126), so the ASCII decode below is
        // lossless and no spaces or control characters reach the header.
        if (bearerToken.IsEmpty || bearerToken.Length > 8192 || !IsValidBearerToken(bearerToken.Span))
            throw new TrueApiVerificationException("TRUE_API_TOKEN_INVALID");

        // Acquired before the try, so Release runs only after a successful wait.
        await dispatchGate.WaitAsync(cancellationToken);
        try
        {
            if (lastDispatchAtUtc is { } previous)
            {
                // Example: last dispatch at t = 0.5 s and now t = 1.2 s gives a wait of 2.5 − 1.2
                // = 1.3 s.
                var minimumRelease = previous.AddSeconds(TrueApiVerificationContract.MinimumRequestIntervalSeconds);
                var wait = minimumRelease - timeProvider.GetUtcNow();
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, timeProvider, cancellationToken);
            }

            // An invalid code throws here before the timestamp is updated; the outer finally still
            // releases the gate.
            var requestBody = TrueApiVerificationContract.CreateSingleCodeRequest(markingCode.Span);
            string? token = null;
            try
            {
                token = Encoding.ASCII.GetString(bearerToken.Span);
                using var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    new Uri(options.BaseAddress, TrueApiVerificationContract.RelativeEndpoint));
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
                request.Content = new ByteArrayContent(requestBody);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
                {
                    CharSet = "utf-8"
                };

                // One token covers both caller cancellation and RequestTimeout, for the send and
                // for the body read.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(options.RequestTimeout);
                lastDispatchAtUtc = timeProvider.GetUtcNow();
                HttpResponseMessage response;
                try
                {
                    telemetry.RecordTrueApiRequest();
                    // ResponseHeadersRead leaves the body unread so ReadBoundedAsync can enforce
                    // the size cap while streaming.
                    response = await httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        timeout.Token);
                }
                catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
                {
                    throw new TrueApiVerificationException("TRUE_API_RETRYABLE_UPSTREAM_ERROR");
                }

                using (response)
                {
                    // Needs 200, an unchanged request URI and a media type exactly equal to
                    // application/json. A 200 with another type falls to ClassifyFailure's
                    // default, UPSTREAM_REJECTED.
                    if (response.StatusCode != HttpStatusCode.OK ||
                        response.RequestMessage?.RequestUri != request.RequestUri ||
                        response.Content.Headers.ContentType?.MediaType != "application/json")
                    {
                        throw new TrueApiVerificationException(
                            ClassifyFailure(response.StatusCode));
                    }

                    var body = await ReadBoundedAsync(response.Content, timeout.Token);
                    try
                    {
                        return TrueApiVerificationContract.ParseSingleCodeResponse(body, markingCode.Span);
                    }
                    finally
                    {
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(body);
                    }
                }
            }
            finally
            {
                // The request body holds the marking code, so it is wiped whether the call
                // succeeds or throws.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(requestBody);
                token = null;
            }
        }
        finally
        {
            dispatchGate.Release();
        }
    }

    private void ValidateEnabledOptions()
    {
        if (!options.Enabled)
            throw new TrueApiVerificationException("TRUE_API_PRODUCTION_DISABLED");
        // The timeout bounds are inclusive: 2 s and 30 s both pass.
        if (options.BaseAddress != TrueApiVerificationTransportOptions.ProductionBaseAddress ||
            options.RequestTimeout < TimeSpan.FromSeconds(2) || options.RequestTimeout > TimeSpan.FromSeconds(30))
        {
            throw new TrueApiVerificationException("TRUE_API_TRANSPORT_CONFIGURATION_INVALID");
        }
    }

    /// <summary>
    /// Any status not listed, including a 200 that failed the other checks, maps to
    /// UPSTREAM_REJECTED.
    /// </summary>
    private static string ClassifyFailure(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "TRUE_API_AUTH_REQUIRED",
        HttpStatusCode.TooManyRequests => "TRUE_API_RATE_LIMITED",
        HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
            => "TRUE_API_RETRYABLE_UPSTREAM_ERROR",
        _ => "TRUE_API_UPSTREAM_REJECTED"
    };

    /// <summary>
    /// Reads in 4 KiB chunks and throws as soon as the total would pass 16384 bytes, so 16384 is
    /// accepted and 16385 is not. An empty body returns an empty array, which the parser rejects as
    /// SIZE_INVALID.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        HttpContent content,
        CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = ArrayPool<byte>.Shared.Rent(4096);
        try
        {
            while (true)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken);
                if (read == 0)
                    break;
                if (output.Length + read > TrueApiVerificationContract.MaximumResponseBodyBytes)
                    throw new TrueApiVerificationException("TRUE_API_RESPONSE_SIZE_INVALID");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer);
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static bool IsValidBearerToken(ReadOnlySpan<byte> token)
    {
        foreach (var value in token)
        {
            if (value is < 33 or > 126)
                return false;
        }
        return true;
    }

    /// <summary>
    /// With CreateHardened the client also disposes its handler, because it was built with
    /// disposeHandler: true.
    /// </summary>
    public void Dispose()
    {
        httpClient.Dispose();
        dispatchGate.Dispose();
    }
}
