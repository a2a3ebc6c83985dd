using System.Runtime.InteropServices;

namespace JalvaRa.PrintAgent;

internal static partial class PairedPrintStartup
{
    internal sealed partial class WindowsTasks
    {
        /// <summary>The task registered under this name in the root folder, null when missing.</summary>
        private dynamic? Find(string name)
        {
            // Every COMException is mapped to null, not only a missing task, so any COM failure
            // makes the task read as absent.
            try { return folder.GetTask(name); }
            catch (Exception error) when (error is FileNotFoundException or COMException) { return null; }
        }
    }
}
