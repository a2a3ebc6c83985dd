/*
 * Holds one parsed verification request: the identifiers as immutable properties, plus two byte
 * arrays (the marking code and its expected digest) taken over from the caller without copying.
 * The arrays are reachable only as read-only spans until Dispose zeroes them. After that, both
 * accessors throw ObjectDisposedException, and ToString returns a fixed text instead of the
 * contents.
 */
using System.Security.Cryptography;

namespace JalvaRa.Workstation.Agent.Services;

internal sealed class MockVerificationWorkItem : IDisposable
{
    private byte[]? _markingCode;
    private byte[]? _expectedDigest;

    internal MockVerificationWorkItem(
        string schema,
        Guid sessionId,
        Guid tenantId,
        Guid verificationId,
        Guid leaseToken,
        string workstationId,
        string externalOrderId,
        string gtin,
        byte[] expectedDigest,
        byte[] markingCode)
    {
        Schema = schema;
        SessionId = sessionId;
        TenantId = tenantId;
        VerificationId = verificationId;
        LeaseToken = leaseToken;
        WorkstationId = workstationId;
        ExternalOrderId = externalOrderId;
        Gtin = gtin;
        _expectedDigest = expectedDigest;
        _markingCode = markingCode;
    }

    internal string Schema { get; }

    internal Guid SessionId { get; }

    internal Guid TenantId { get; }

    internal Guid VerificationId { get; }

    internal Guid LeaseToken { get; }

    internal string WorkstationId { get; }

    internal string ExternalOrderId { get; }

    internal string Gtin { get; }

    /// <summary>
    /// The span points at the live array, so a span kept past Dispose reads zeros rather than
    /// failing.
    /// </summary>
    internal ReadOnlySpan<byte> MarkingCode
        => _markingCode
            ?? throw new ObjectDisposedException(nameof(MockVerificationWorkItem));

    internal ReadOnlySpan<byte> ExpectedDigest
        => _expectedDigest
            ?? throw new ObjectDisposedException(nameof(MockVerificationWorkItem));

    /// <summary>
    /// Interlocked.Exchange takes each array exactly once, so repeated or concurrent Dispose calls
    /// zero each array a single time and never dereference null.
    /// </summary>
    public void Dispose()
    {
        var markingCode = Interlocked.Exchange(ref _markingCode, null);
        if (markingCode is not null)
        {
            CryptographicOperations.ZeroMemory(markingCode);
        }

        var expectedDigest = Interlocked.Exchange(ref _expectedDigest, null);
        if (expectedDigest is not null)
        {
            CryptographicOperations.ZeroMemory(expectedDigest);
        }
    }

    public override string ToString() => "[REDACTED MOCK VERIFICATION WORK ITEM]";
}
