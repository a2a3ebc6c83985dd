/*
 * Installs or refreshes a hidden per-user scheduled task that runs the print agent as a paired
 * worker, and writes its paired settings alongside. EnableAsync first checks the executable path
 * and inspects any existing worker and controller tasks, rejecting them unless they belong to the
 * same account and launch the expected executable. It then rejects reparse points on the settings
 * and backup paths and copies the old task XML and settings into a fresh backup folder. Next it
 * stops running tasks, saves settings, and registers and starts the worker built by WorkerXml. On
 * failure it restores the previous worker task and settings and restarts whatever had been
 * running. The Tasks interface lets WindowsTasks, which drives the scheduler through COM, be
 * replaced.
 */
using System.Xml.Linq;

namespace JalvaRa.PrintAgent;

internal static partial class PairedPrintStartup
{
    /// <summary>
    /// Both names are the keys passed to every Tasks call.
    /// </summary>
    internal const string WorkerName = "JalvaRa Print Agent Worker";
    internal const string ControllerName = "JalvaRa Print Agent Controller";
    /// <summary>
    /// ISO 8601 duration of one minute, used both as the logon repetition interval and as the
    /// restart-on-failure interval.
    /// </summary>
    internal const string WorkerRestartInterval = "PT1M";

    /// <summary>
    /// Read returns the registered task XML, or null when no task has that name.
    /// </summary>
    internal interface Tasks
    {
        string? Read(string name);
        bool Running(string name);
        void Stop(string name);
        void Register(string name, string xml);
        void Start(string name);
        void Remove(string name);
    }

    internal sealed partial class WindowsTasks : Tasks
    {
        /// <summary>
        /// Root scheduler folder, fixed at construction; every operation acts on tasks directly
        /// under it.
        /// </summary>
        private readonly dynamic folder;

        internal WindowsTasks()
        {
            // Throws when the Schedule.Service ProgID is not registered, for example off Windows.
            dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service") ?? throw new InvalidOperationException())!;
            service.Connect();
            folder = service.GetFolder("\\");
        }

        public string? Read(string name)
        {
            dynamic? task = Find(name);
            return task is null ? null : (string)task.Xml;
        }
        /// <summary>
        /// A missing task yields 0, so only a present task in state 4 counts as running.
        /// </summary>
        public bool Running(string name) => (int)(Find(name)?.State ?? 0) == 4;
        /// <summary>
        /// Stopping a missing task does nothing, whereas Start below throws for one.
        /// </summary>
        public void Stop(string name) => Find(name)?.Stop(0);
        public void Register(string name, string xml) => folder.RegisterTask(name, xml, 6, null, null, 3, null);
        public void Start(string name) => (Find(name) ?? throw new InvalidOperationException()).Run(null);
        public void Remove(string name) => folder.DeleteTask(name, 0);
    }

    /// <summary>
    /// ensureQuiescent runs after tasks are stopped and settle is awaited, and can throw to abort
    /// before settings are written; settle is awaited again after the worker starts.
    /// </summary>
    internal static async Task EnableAsync(string executable, string settingsPath, PairedPrintBinding binding, Tasks tasks,
        Action ensureQuiescent, Func<Task> settle, string userId, Func<string, string>? resolveAccountSid = null)
    {
        if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable)
            || Path.GetFileName(executable) != "JalvaRa.PrintAgent.exe")
            throw new InvalidOperationException("PRINT_PACKAGE_INVALID");
        // A foreign existing task throws here, before the backup folder is created or any task is
        // touched.
        var oldWorker = tasks.Read(WorkerName);
        var controller = tasks.Read(ControllerName);
        if (oldWorker != null) ValidateExisting(oldWorker, controller: false, userId, resolveAccountSid);
        if (controller != null) ValidateExisting(controller, controller: true, userId, resolveAccountSid);
        // Running state is captured now so the controller can be restarted on success and both
        // tasks restored on rollback.
        var workerRunning = oldWorker != null && tasks.Running(WorkerName);
        var controllerRunning = controller != null && tasks.Running(ControllerName);
        var directory = Path.GetDirectoryName(settingsPath)!;
        // Walks from the settings directory up to the root; any existing ancestor that is a
        // reparse point rejects the whole operation.
        for (var current = new DirectoryInfo(directory); current is not null; current = current.Parent)
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("PRINT_PATH_REJECTED");
        if (!Path.IsPathFullyQualified(settingsPath))
            throw new InvalidOperationException("PRINT_PATH_REJECTED");
        // An existing settings file over 4096 bytes or that is itself a reparse point is refused;
        // otherwise its bytes are held in memory for rollback.
        if (File.Exists(settingsPath) && (new FileInfo(settingsPath).Length > 4096
            || (File.GetAttributes(settingsPath) & FileAttributes.ReparsePoint) != 0))
            throw new InvalidOperationException("PRINT_PATH_REJECTED");
        var oldSettings = File.Exists(settingsPath) ? File.ReadAllBytes(settingsPath) : null;
        // Folder name is a UTC yyyyMMdd-HHmmss stamp plus a 32-hex-digit GUID, so two runs in the
        // same second still get distinct folders.
        var backup = Path.Combine(
            directory,
            "startup-backups",
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N"));
        for (var current = new DirectoryInfo(backup); current is not null; current = current.Parent)
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("PRINT_PATH_REJECTED");
        Directory.CreateDirectory(backup);
        if (oldWorker != null) File.WriteAllText(Path.Combine(backup, "worker.xml"), oldWorker);
        if (controller != null) File.WriteAllText(Path.Combine(backup, "controller.xml"), controller);
        if (oldSettings != null) File.WriteAllBytes(Path.Combine(backup, "paired-settings.json"), oldSettings);
        // Both flags turn true only after Save returns, so a failure while stopping or settling
        // rolls back nothing but the restarts.
        var changed = false;
        var settingsChanged = false;
        try
        {
            // Controller is stopped before the worker.
            if (controllerRunning) tasks.Stop(ControllerName);
            if (workerRunning) tasks.Stop(WorkerName);
            await settle();
            ensureQuiescent();
            PairedPrintSettingsWriter.Save(settingsPath, binding);
            settingsChanged = true;
            changed = true;
            tasks.Register(WorkerName, WorkerXml(executable, userId));
            tasks.Start(WorkerName);
            await settle();
            // After the second settle the new worker must report running; otherwise the catch
            // block rolls everything back.
            if (!tasks.Running(WorkerName)) throw new InvalidOperationException("PAIRED_PRINT_START_FAILED");
            if (controllerRunning) tasks.Start(ControllerName);
        }
        catch
        {
            try
            {
                if (changed)
                {
                    // The new worker is stopped, then deleted if none existed before or
                    // re-registered from the saved XML.
                    tasks.Stop(WorkerName);
                    if (oldWorker is null) tasks.Remove(WorkerName); else tasks.Register(WorkerName, oldWorker);
                }
                if (settingsChanged)
                {
                    // The failed settings file is kept in the backup folder; if there was no
                    // earlier file, the path is left empty.
                    File.Move(settingsPath, Path.Combine(backup, "failed-paired-settings.json"));
                    if (oldSettings is not null) File.WriteAllBytes(settingsPath, oldSettings);
                }
                if (workerRunning) tasks.Start(WorkerName);
                if (controllerRunning) tasks.Start(ControllerName);
            }
            catch { throw new InvalidOperationException("PRINT_ROLLBACK_NEEDS_ATTENTION"); }
            throw;
        }
    }

    /// <summary>
    /// Builds version 1.2 task XML: a logon trigger for userId repeating every minute indefinitely,
    /// an interactive least-privilege principal, hidden, no time limit, IgnoreNew so repetitions do
    /// not start duplicates, and up to 999 restarts; it runs the executable with --paired-worker
    /// from its own directory.
    /// </summary>
    internal static string WorkerXml(string executable, string userId)
    {
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        return new XDocument(TaskElement("Task",
            new XAttribute("version", "1.2"),
            TaskElement("RegistrationInfo", TaskElement("Description", "VELRINIX paired print worker — managed startup")),
            TaskElement("Triggers", TaskElement("LogonTrigger",
                TaskElement("Repetition", TaskElement("Interval", WorkerRestartInterval), TaskElement("StopAtDurationEnd", "false")),
                TaskElement("Enabled", "true"), TaskElement("UserId", userId))),
            TaskElement("Principals", TaskElement("Principal", new XAttribute("id", "Author"), TaskElement("UserId", userId),
                TaskElement("LogonType", "InteractiveToken"), TaskElement("RunLevel", "LeastPrivilege"))),
            TaskElement("Settings", TaskElement("MultipleInstancesPolicy", "IgnoreNew"),
                TaskElement("DisallowStartIfOnBatteries", "false"), TaskElement("StopIfGoingOnBatteries", "false"),
                TaskElement("StartWhenAvailable", "true"), TaskElement("Enabled", "true"), TaskElement("Hidden", "true"),
                TaskElement("ExecutionTimeLimit", "PT0S"),
                TaskElement("RestartOnFailure", TaskElement("Interval", WorkerRestartInterval), TaskElement("Count", "999"))),
            TaskElement("Actions", new XAttribute("Context", "Author"),
                TaskElement("Exec", TaskElement("Command", executable), TaskElement("Arguments", "--paired-worker"),
                    TaskElement("WorkingDirectory", Path.GetDirectoryName(executable))))
        )).ToString();

        // Every element gets the task namespace; attributes stay unqualified.
        XElement TaskElement(string name, params object[] content) => new(ns + name, content);
    }

    /// <summary>
    /// Accepts only one Exec and one action child, a principal matching userId, InteractiveToken
    /// logon, run level absent or a single LeastPrivilege, and a command named
    /// JalvaRa.PrintAgent.exe ignoring case; malformed XML or not exactly one Actions element
    /// throws from the parser or Single instead.
    /// </summary>
    private static void ValidateExisting(string xml, bool controller, string userId,
        Func<string, string>? resolveAccountSid)
    {
        var document = XDocument.Parse(xml);
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var actions = document.Descendants(ns + "Exec").ToArray();
        // More than one Principal throws here; none leaves taskUser null, which SameTaskUser
        // rejects.
        var principal = document.Descendants(ns + "Principal").SingleOrDefault();
        var taskUser = (string?)principal?.Element(ns + "UserId");
        var runLevels = principal?.Elements(ns + "RunLevel").ToArray() ?? [];
        if (actions.Length != 1
            || document.Descendants(ns + "Actions").Single().Elements().Count() != 1
            || !SameTaskUser(taskUser, userId, resolveAccountSid)
            || (string?)principal?.Element(ns + "LogonType") != "InteractiveToken"
            || (runLevels.Length != 0 && (runLevels.Length != 1 || runLevels[0].Value != "LeastPrivilege"))
            || !string.Equals(Path.GetFileName((string?)actions[0].Element(ns + "Command")), "JalvaRa.PrintAgent.exe",
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("PRINT_TASK_NOT_RECOGNIZED");
        // Controller must use --supervisor; worker may use --warehouse-worker or --paired-worker;
        // a missing Arguments element is null and fails both.
        var arguments = (string?)actions[0].Element(ns + "Arguments");
        if (controller ? arguments != "--supervisor"
            : arguments is not ("--warehouse-worker" or "--paired-worker"))
            throw new InvalidOperationException("PRINT_TASK_NOT_RECOGNIZED");
    }

    // Never compare the localized DOMAIN\user spelling: that cannot tell one
    // account from a same-named account in another domain.
    // A non-SID task owner must be translated to the same SID we use as
    // session authority; compare exact SIDs (not usernames).
    internal static bool SameTaskUser(string? taskUser, string currentSid,
        Func<string, string>? resolveAccountSid = null)
    {
        // Blank values, values over 256 characters or containing control characters fail before
        // any account lookup.
        if (string.IsNullOrWhiteSpace(taskUser) || taskUser.Length > 256
            || taskUser.Any(char.IsControl))
            return false;
        if (string.Equals(taskUser, currentSid, StringComparison.OrdinalIgnoreCase))
            return true;
        // A SID string that differs from currentSid names another account and is not translated.
        if (taskUser.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            // For example, an owner written as HOST\printer is translated to its SID and matches
            // only if that equals currentSid ignoring case; a supplied resolveAccountSid replaces
            // the NTAccount lookup.
            var mapped = resolveAccountSid is not null
                ? resolveAccountSid(taskUser)
                : new System.Security.Principal.NTAccount(taskUser)
                    .Translate(typeof(System.Security.Principal.SecurityIdentifier))
                    .Value;
            return string.Equals(mapped, currentSid, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is System.Security.Principal.IdentityNotMappedException
            or ArgumentException or System.Security.SecurityException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception
            or PlatformNotSupportedException)
        {
            // An unresolvable owner cannot be our account SID; treat as a hostile
            // or stale task, never as compatible.
            return false;
        }
    }
}
