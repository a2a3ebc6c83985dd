/*
 * Starts a sibling print-agent executable with --configure-paired on Windows. Open finds the
 * executable under the parent of the agent's own directory and rejects it if the resolved path
 * leaves that directory or any path component is a reparse point. It launches the executable
 * without a shell or window, at most once per 15 seconds process-wide. OpenAfterConnection decides
 * whether to call Open from a capabilities bit mask and the presence of a settings file, and turns
 * the expected launch failures into false.
 */
using System.Diagnostics;

namespace JalvaRa.Workstation.Agent.Services;

internal static class PairedPrintConfigurationLauncher
{
    private static long nextAllowed;

    internal static void Open()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new InvalidOperationException("PRINT_CONFIGURATION_UNAVAILABLE");
        }

        // A launch claims the next 15 seconds with a compare-and-swap on nextAllowed; a caller
        // that loses the race or arrives early returns without error. The slot is claimed before
        // the path checks, so a failed launch also blocks retries: a call at tick 1000 sets the
        // next allowed tick to 16000.
        var now = Environment.TickCount64;
        var after = Interlocked.Read(ref nextAllowed);
        if (after > now
            || Interlocked.CompareExchange(ref nextAllowed, now + 15_000, after) != after)
        {
            return;
        }

        var agentDirectory = Directory.GetParent(
            Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))?.FullName
            ?? throw new InvalidOperationException();
        // GetFullPath resolves any relative segments, and the prefix test with the trailing
        // separator keeps the result inside agentDirectory.
        var path = Path.GetFullPath(Path.Combine(
            agentDirectory, "print-agent", "app", "JalvaRa.PrintAgent.exe"));
        if (!path.StartsWith(agentDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(path))
        {
            throw new InvalidOperationException("PRINT_CONFIGURATION_NOT_INSTALLED");
        }

        // Walks from the executable up to the volume root, so a symbolic link or junction anywhere
        // on the path, not only in the agent's folder, causes refusal.
        for (var candidate = path; !string.IsNullOrEmpty(candidate); candidate = Path.GetDirectoryName(candidate))
        {
            if ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("PRINT_CONFIGURATION_PATH_REJECTED");
            }
        }

        var start = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path),
            CreateNoWindow = true
        };
        start.ArgumentList.Add("--configure-paired");
        // The Process object is disposed straight away; the launcher neither waits for nor
        // observes the started program.
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("PRINT_CONFIGURATION_UNAVAILABLE");
    }

    /// <summary>
    /// Returns true whenever Open returns normally, including when the 15-second throttle made it
    /// skip the launch. Exception types other than the four listed propagate to the caller.
    /// </summary>
    internal static bool OpenAfterConnection(int capabilities, string? printSettingsPath = null)
    {
        if ((capabilities & (int)DeviceCapabilities.InventoryPrint) == 0)
        {
            return false;
        }

        try
        {
            printSettingsPath ??= Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "JalvaRa", "PrintAgent", "paired-settings.json");
            if (File.Exists(printSettingsPath))
            {
                return false;
            }
            Open();
            return true;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or IOException or UnauthorizedAccessException or
                System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
