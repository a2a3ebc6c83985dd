using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace JalvaRa.Workstation.Agent.Services;

/// <summary>
/// Owns the True API token bytes in process memory. The caller's array is
/// zeroed on construction; on Windows the copy is kept encrypted with
/// CryptProtectMemory (same-process scope) between uses.
/// </summary>
internal sealed partial class SensitiveTrueApiToken : IDisposable
{
    private const int ProtectionBlockSize = 16;
    private const uint SameProcess = 0;
    private readonly object sync = new();
    private readonly int length;
    private byte[]? buffer;

    internal SensitiveTrueApiToken(byte[] source, DateTimeOffset? expiresAtUtc)
    {
        ArgumentNullException.ThrowIfNull(source);
        try
        {
            if (source.Length == 0)
            {
                throw new ArgumentException("The True API token is empty.", nameof(source));
            }

            length = source.Length;
            buffer = new byte[(source.Length + ProtectionBlockSize - 1) / ProtectionBlockSize * ProtectionBlockSize];
            source.CopyTo(buffer, 0);
            ExpiresAtUtc = expiresAtUtc;
            if (OperatingSystem.IsWindows())
            {
                IsWindowsMemoryProtected = CryptProtectMemory(buffer, (uint)buffer.Length, SameProcess);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(source);
        }
    }

    internal DateTimeOffset? ExpiresAtUtc { get; }

    internal bool IsWindowsMemoryProtected { get; }

    /// <summary>Returns a caller-owned copy that the caller must zero.</summary>
    internal byte[] CopyForTrustedTransport()
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(buffer is null, this);
            if (!IsWindowsMemoryProtected)
            {
                return buffer.AsSpan(0, length).ToArray();
            }

            var clear = (byte[])buffer.Clone();
            try
            {
                if (!CryptUnprotectMemory(clear, (uint)clear.Length, SameProcess))
                {
                    throw new CryptographicException("The True API token could not be unprotected.");
                }

                return clear.AsSpan(0, length).ToArray();
            }
            finally
            {
                CryptographicOperations.ZeroMemory(clear);
            }
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (buffer is not null)
            {
                CryptographicOperations.ZeroMemory(buffer);
                buffer = null;
            }
        }
    }

    public override string ToString() => "[REDACTED]";

    [LibraryImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptProtectMemory(byte[] data, uint size, uint flags);

    [LibraryImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptUnprotectMemory(byte[] data, uint size, uint flags);
}
