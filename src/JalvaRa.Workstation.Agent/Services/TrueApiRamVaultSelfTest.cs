/*
 * Self-check of the in-memory session vault using the real system clock. It wraps a fixed ASCII
 * secret in a SensitiveTrueApiToken and stores it in a TrueApiSessionVault. It then checks that
 * the stored bytes copy back exactly, that a wrong tenant id is refused with
 * TRUE_API_SESSION_NOT_AVAILABLE, and that clearing leaves the vault empty. Any failed step gives
 * false, and the source buffer is zeroed on every exit path.
 */
using System.Security.Cryptography;
using System.Text;

namespace JalvaRa.Workstation.Agent.Services;

internal static class TrueApiRamVaultSelfTest
{
    private static readonly Guid TenantId = Guid.Parse("8ea31d79-a8f1-481b-b9ed-0d16f7470a01");
    private static readonly Guid LegalEntityId = Guid.Parse("f78c4aa0-a203-40d5-b099-1dd47593135d");

    internal static bool Run()
    {
        var source = Encoding.ASCII.GetBytes("8e094b28-e465-4f3d-93cf-9fbd442462bb");
        using var vault = new TrueApiSessionVault(TimeProvider.System);
        try
        {
            var token = new SensitiveTrueApiToken(source, DateTimeOffset.UtcNow.AddHours(1));
            // The test fails unless building the token left every byte of the source buffer zero,
            // and, on Windows, unless the token reports protected memory.
            if (source.Any(value => value != 0)
                || (OperatingSystem.IsWindows() && !token.IsWindowsMemoryProtected))
            {
                // The token has not yet been handed to the vault, so it is disposed here.
                token.Dispose();
                return false;
            }

            var snapshot = vault.Replace(
                TenantId,
                LegalEntityId,
                new string('a', 64),
                token);
            if (!snapshot.Present
                || snapshot.SessionId is null
                || vault.GetStatusBinding().LegalEntityId != LegalEntityId
                || vault.GetStatusBinding().AuthorizationValidUntilUtc != snapshot.ExpiresAtUtc
                || (OperatingSystem.IsWindows() && !snapshot.WindowsMemoryProtected))
            {
                return false;
            }

            // The tenant and legal entity ids must match the ones passed to Replace, or the copy
            // is refused.
            var copy = vault.CopyTokenForTrustedTransport(
                snapshot.SessionId.Value,
                TenantId,
                LegalEntityId);
            try
            {
                // The expected bytes are encoded again because the original source buffer has
                // already been wiped.
                if (!copy.AsSpan().SequenceEqual(Encoding.ASCII.GetBytes(
                        "8e094b28-e465-4f3d-93cf-9fbd442462bb")))
                {
                    return false;
                }
            }
            finally
            {
                // The copy belongs to this caller, so it is wiped whether or not the comparison
                // passed.
                CryptographicOperations.ZeroMemory(copy);
            }

            try
            {
                // A random tenant id must be refused, so reaching the return means the vault
                // leaked the token across tenants.
                vault.CopyTokenForTrustedTransport(
                    snapshot.SessionId.Value,
                    Guid.NewGuid(),
                    LegalEntityId);
                return false;
            }
            catch (TrueApiSessionVaultException exception)
                when (exception.Code == "TRUE_API_SESSION_NOT_AVAILABLE")
            {
                // After the expected refusal, Clear must empty both the snapshot and the status
                // binding.
                vault.Clear();
                return !vault.GetSnapshot().Present
                    && vault.GetStatusBinding() is { LegalEntityId: null, AuthorizationValidUntilUtc: null };
            }
        }
        catch (Exception exception) when (exception is CryptographicException
            or InvalidOperationException or ArgumentException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(source);
        }
    }
}
