/*
 * Reads the worker's device token file under the size cap, turning an unreadable or rejected file
 * into a worker exception with a fixed code.
 */
namespace JalvaRa.Workstation.Agent.Services;

internal sealed partial class ChzVerificationQueueWorker
{
    private byte[] ReadDeviceToken() =>
        DeviceTokenFile.Read(options.DeviceTokenFilePath, MaximumTokenBytes)
        ?? throw new ChzVerificationWorkerException("DEVICE_TOKEN_FILE_REJECTED");
}
