using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace JalvaRa.Workstation.Agent.Services;

// Signs a scheduled ЧЗ challenge with the shift's certificate from the Windows certificate store.
[SupportedOSPlatform("windows")]
internal static class WindowsScheduledChzSigner
{
    /// <summary>
    /// Returns the certificate whose SHA-256 thumbprint matches, has a private key and is valid at
    /// now. If none matches, it throws CryptographicException. The caller owns the result and
    /// disposes it.
    /// </summary>
    internal static X509Certificate2 FindCertificate(string sha256, DateTimeOffset now)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        X509Certificate2? found = null;
        foreach (var candidate in store.Certificates)
        {
            if (found is null
                && string.Equals(candidate.GetCertHashString(HashAlgorithmName.SHA256), sha256, StringComparison.OrdinalIgnoreCase)
                && candidate.HasPrivateKey
                && candidate.NotBefore.ToUniversalTime() <= now.UtcDateTime
                && candidate.NotAfter.ToUniversalTime() > now.UtcDateTime)
            {
                found = candidate;
            }
            else
            {
                // Every store certificate that is not returned is disposed here, including later
                // duplicates of a match, so only the returned one stays live.
                candidate.Dispose();
            }
        }

        return found ?? throw new CryptographicException("The scheduled ЧЗ certificate is not available.");
    }

    // Base64 of an attached CMS signature over the challenge.
    internal static string Sign(X509Certificate2 certificate, string challenge)
    {
        var signed = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(challenge)), detached: false);
        // silent: true means key access never prompts. IssuerAndSerialNumber identifies the signer
        // inside the CMS.
        signed.ComputeSignature(new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate), silent: true);
        return Convert.ToBase64String(signed.Encode());
    }
}
