namespace JalvaRa.Workstation.Agent.Services;

internal sealed partial class WorkstationPolicyBootstrapWorker
{
    /// <summary>
    /// Every null from Read becomes this one code, so a missing, empty, oversized or unreadable
    /// file cannot be told apart from the log.
    /// </summary>
    private byte[] ReadDeviceToken() =>
        DeviceTokenFile.Read(options.DeviceTokenFilePath, MaximumTokenBytes)
        ?? throw new PolicyBootstrapException("DEVICE_TOKEN_FILE_REJECTED");
}

// The unpaired device token file; null when it is missing, empty, too large or unreadable.
internal static class DeviceTokenFile
{
    internal static byte[]? Read(string path, int maximumBytes)
    {
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The length is checked before allocating, so an oversized file is never read. A
            // zero-length file also gives null.
            if (stream.Length <= 0 || stream.Length > maximumBytes) return null;
            byte[] token = new byte[stream.Length];
            stream.ReadExactly(token);
            return token;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
