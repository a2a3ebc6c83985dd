/*
 * Holds a successful sign-in outcome and owns its token until TakeTokenForVault hands it off.
 * After that, Token throws and Dispose no longer touches the token.
 */
namespace JalvaRa.Workstation.Agent.Services;

internal sealed class TrueApiAuthenticationResult(
    SensitiveTrueApiToken token,
    bool additionalTokenReceived,
    bool expireDateReceived,
    string safeResultCode) : IDisposable
{
    private SensitiveTrueApiToken? token = token;

    internal SensitiveTrueApiToken Token =>
        token ?? throw new InvalidOperationException("The True API token ownership was transferred.");

    internal bool AdditionalTokenReceived { get; } = additionalTokenReceived;

    internal bool ExpireDateReceived { get; } = expireDateReceived;

    internal string SafeResultCode { get; } = safeResultCode;

    /// <summary>
    /// Clears the field before returning, so the caller rather than this result disposes the token.
    /// </summary>
    internal SensitiveTrueApiToken TakeTokenForVault()
    {
        var current = token
            ?? throw new InvalidOperationException("The True API token ownership was already transferred.");
        token = null;
        return current;
    }

    public void Dispose()
    {
        token?.Dispose();
        token = null;
    }
}
