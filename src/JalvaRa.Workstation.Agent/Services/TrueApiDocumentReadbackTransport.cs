using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace JalvaRa.Workstation.Agent.Services;

// Reads True API documents back with the session token: the places of business (mods/list),
// the organisation's own documents in a time window (doc/list) and one document's info.
internal sealed class TrueApiDocumentReadbackTransport : IDisposable
{
    private static readonly Uri BaseAddress = TrueApiVerificationTransportOptions.ProductionBaseAddress;
    private const int MaximumResponseBytes = 2 * 1024 * 1024;
    private readonly HttpClient client;
    private readonly bool enabled;

    private TrueApiDocumentReadbackTransport(HttpMessageHandler handler, bool enabled)
    {
        client = new HttpClient(handler, true);
        this.enabled = enabled;
    }

    internal static TrueApiDocumentReadbackTransport CreateHardened(bool enabled = false) =>
        new(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            AutomaticDecompression = DecompressionMethods.None,
            MaxConnectionsPerServer = 1,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        }, enabled);

    internal static TrueApiDocumentReadbackTransport CreateForSelfTest(HttpMessageHandler handler, bool enabled = true) =>
        new(handler, enabled);

    // The places of business, as True API lists them: { result: [...], total, nextPage }.
    internal Task<SensitiveDocumentReadback> ReadModDirectoryAsync(TrueApiSessionVault vault, Guid sessionId, Guid tenantId,
        Guid legalEntityId, string organisationInn, string certificateSha256, CancellationToken ct) =>
        GetAsync(vault, sessionId, tenantId, legalEntityId, certificateSha256,
            "mods/list?inn=" + Uri.EscapeDataString(organisationInn) + "&limit=1000&page=0", ct);

    // The organisation's own withdrawal documents created between from and to: { results: [{ number, ... }] }.
    internal Task<SensitiveDocumentReadback> ListOwnDocumentsAsync(TrueApiSessionVault vault, Guid sessionId, Guid tenantId,
        Guid legalEntityId, string certificateSha256, DateTimeOffset from, DateTimeOffset to, CancellationToken ct) =>
        GetAsync(vault, sessionId, tenantId, legalEntityId, certificateSha256,
            "doc/list?pg=lp&documentType=LK_RECEIPT&limit=20&dateFrom=" + Uri.EscapeDataString(from.UtcDateTime.ToString("O"))
            + "&dateTo=" + Uri.EscapeDataString(to.UtcDateTime.ToString("O")), ct);

    internal Task<SensitiveDocumentReadback> ReadAsync(TrueApiSessionVault vault, Guid sessionId, Guid tenantId,
        Guid legalEntityId, string documentId, CancellationToken ct, string certificateSha256) =>
        GetAsync(vault, sessionId, tenantId, legalEntityId, certificateSha256,
            "doc/" + Uri.EscapeDataString(documentId) + "/info", ct);

    private async Task<SensitiveDocumentReadback> GetAsync(TrueApiSessionVault vault, Guid sessionId, Guid tenantId,
        Guid legalEntityId, string certificateSha256, string relative, CancellationToken ct)
    {
        if (!enabled)
            throw new TrueApiDocumentReadbackException("TRUE_API_READBACK_DISABLED");
        var token = vault.CopyTokenForDocument(sessionId, tenantId, legalEntityId, certificateSha256);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseAddress, relative));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Encoding.ASCII.GetString(token));
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            try
            {
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    var retry = response.Headers.RetryAfter;
                    throw new TrueApiDocumentReadbackException("TRUE_API_RATE_LIMITED",
                        retry?.Delta ?? (retry?.Date - DateTimeOffset.UtcNow) ?? TimeSpan.FromSeconds(60));
                }
                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new TrueApiDocumentReadbackException("TRUE_API_DOCUMENT_NOT_FOUND");
                if (response.StatusCode != HttpStatusCode.OK
                    || response.RequestMessage?.RequestUri != request.RequestUri
                    || response.Content.Headers.ContentType?.MediaType != "application/json"
                    || response.Content.Headers.ContentLength > MaximumResponseBytes)
                {
                    throw new TrueApiDocumentReadbackException(response.StatusCode == HttpStatusCode.Unauthorized
                        ? "WITHDRAWAL_CHZ_AUTH_REQUIRED" : "TRUE_API_READBACK_FAILED");
                }
                await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
                var bytes = new byte[MaximumResponseBytes + 1];
                var used = 0;
                try
                {
                    int read;
                    while (used < bytes.Length && (read = await stream.ReadAsync(bytes.AsMemory(used), timeout.Token)) > 0)
                        used += read;
                    if (used is 0 || used > MaximumResponseBytes)
                        throw new TrueApiDocumentReadbackException("TRUE_API_READBACK_FAILED");
                    return new SensitiveDocumentReadback(bytes.AsSpan(0, used));
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(bytes);
                }
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                throw new TrueApiDocumentReadbackException("TRUE_API_UNAVAILABLE");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(token);
        }
    }

    public void Dispose() => client.Dispose();
}

// One True API response body, owned by the caller and zeroed when disposed.
internal sealed class SensitiveDocumentReadback : IDisposable
{
    private readonly byte[] body;

    internal SensitiveDocumentReadback(ReadOnlySpan<byte> content) => body = content.ToArray();

    internal ReadOnlySpan<byte> ForTrustedProcessing() => body;

    public override string ToString() => "SensitiveDocumentReadback[redacted]";

    public void Dispose() => CryptographicOperations.ZeroMemory(body);
}

// Code: TRUE_API_DOCUMENT_NOT_FOUND, TRUE_API_RATE_LIMITED (with RetryAfter), or another safe code.
internal sealed class TrueApiDocumentReadbackException(string code, TimeSpan? retryAfter = null) : InvalidOperationException(code)
{
    internal string Code { get; } = code;

    internal TimeSpan? RetryAfter { get; } = retryAfter;
}
