using System.Security.Cryptography;

namespace JalvaRa.Workstation.Agent.Services;

// A deliberately inert proof value. It is useful only in the explicit in-memory mock mode and
// has no browser, persistence or automatic RPC representation.
internal sealed class OpaqueInMemoryToken : IDisposable
{
    private byte[]? value;

    private OpaqueInMemoryToken(byte[] value) => this.value = value;

    internal static OpaqueInMemoryToken CreateMock()
        => new(RandomNumberGenerator.GetBytes(32));

    public void Dispose()
    {
        // Only the first Dispose gets the bytes to zero. Later or concurrent calls see null.
        var bytes = Interlocked.Exchange(ref value, null);
        if (bytes is not null)
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public override string ToString() => "[REDACTED]";
}
