/*
 * Exercises the paired-print startup logic against an in-memory task store and returns how many
 * checks it made; any failed check throws instead, so a returned count means every check held. It
 * first checks how SameTaskUser matches a reported task user to the expected SID, then checks the
 * shape of the worker task XML. Next it drives EnableAsync through success and failure modes. Each
 * mode must end with either the new worker XML and printer binding, or the prior ones left in
 * place. A last loop feeds hand-altered existing task definitions and expects all but the
 * named-user case to be refused with PRINT_TASK_NOT_RECOGNIZED, with no task stopped and no backup
 * written.
 */
using System.Xml.Linq;

namespace JalvaRa.PrintAgent;

internal static class PairedPrintStartupSelfTest
{
    /// <summary>
    /// The root is a scratch directory; every mode and scenario gets its own folder under
    /// startup-fixture, so settings and backups from one case cannot leak into the next.
    /// </summary>
    internal static async Task<int> Run(string root)
    {
        var checks = 0;
        // A placeholder file at the agent's executable path; the fake task store never starts
        // anything, so its contents are irrelevant.
        var executable = Path.Combine(root, "startup-fixture", "JalvaRa.PrintAgent.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
        File.WriteAllText(executable, "synthetic — never executed");
        var binding = new PairedPrintBinding(Guid.NewGuid(), Guid.NewGuid(), "Synthetic printer", Guid.NewGuid(), "Synthetic queue");
        string XmlFor(string command, string sid) => PairedPrintStartup.WorkerXml(command, sid);
        // Each pair is a reported task user and whether it must match the SID ending 444. The
        // exact SID matches, and so does the account name the resolver maps to that SID. A
        // different account, a different SID and an empty string do not match.
        foreach (var (reported, expected) in new[] {
            ("S-1-5-21-111-222-333-444", true), ("SYNTHETIC-PC\\Warehouse", true),
            ("OTHER-PC\\Warehouse", false), ("S-1-5-21-111-222-333-555", false), ("", false)
        })
        {
            Require(PairedPrintStartup.SameTaskUser(reported, "S-1-5-21-111-222-333-444",
                name => name == "SYNTHETIC-PC\\Warehouse" ? "S-1-5-21-111-222-333-444" : null) == expected);
            checks++;
        }
        // A resolver that throws IdentityNotMappedException must make the comparison return false
        // rather than let the exception escape.
        Require(!PairedPrintStartup.SameTaskUser("SYNTHETIC-PC\\Warehouse",
            "S-1-5-21-111-222-333-444", _ => throw new System.Security.Principal.IdentityNotMappedException()));
        checks++;
        // Windows only: reading a task name that cannot exist through the real scheduler wrapper
        // must give null, not throw.
        if (OperatingSystem.IsWindows())
        {
            Require(new PairedPrintStartup.WindowsTasks().Read("ZENVEREL Importer self-test missing " + Guid.NewGuid().ToString("N")) is null);
            checks++;
        }
        // The logon trigger must repeat every minute with no Duration and StopAtDurationEnd set to
        // false. The task must also ignore new instances while one runs and have no execution time
        // limit (PT0S).
        var workerDocument = XDocument.Parse(PairedPrintStartup.WorkerXml(executable, "S-1-5-21-111-222-333-444"));
        XNamespace namespaceValue = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var repetition = workerDocument.Descendants(namespaceValue + "LogonTrigger").Single().Element(namespaceValue + "Repetition");
        Require((string?)repetition?.Element(namespaceValue + "Interval") == "PT1M"
                && (string?)repetition?.Element(namespaceValue + "StopAtDurationEnd") == "false"
                && repetition?.Element(namespaceValue + "Duration") is null);
        checks++;
        Require((string?)workerDocument.Descendants(namespaceValue + "MultipleInstancesPolicy").Single() == "IgnoreNew"
                && (string?)workerDocument.Descendants(namespaceValue + "ExecutionTimeLimit").Single() == "PT0S");
        checks++;
        // The child order inside LogonTrigger is checked as well, not just which children are
        // present.
        Require(workerDocument.Descendants(namespaceValue + "LogonTrigger").Single().Elements()
            .Select(element => element.Name.LocalName).SequenceEqual(["Repetition", "Enabled", "UserId"]));
        checks++;
        var modes = new[] { "success", "receipt", "startup-failure", "register-lost-response", "first-install", "repeat", "default-level", "default-level-startup-failure" };
        foreach (var mode in modes)
        {
            var directory = Path.Combine(root, "startup-fixture", mode);
            Directory.CreateDirectory(directory);
            var settings = Path.Combine(directory, "paired-settings.json");
            var tasks = new StartupTasks();
            // The old worker is simulated by the same XML with the --warehouse-worker mode, and
            // the controller by the --supervisor mode. This lets later checks tell the replaced
            // worker from the kept one by exact string comparison.
            var currentWorker = XmlFor(executable, "S-1-5-21-111-222-333-444");
            var original = currentWorker.Replace("--paired-worker", "--warehouse-worker", StringComparison.Ordinal);
            var controller = currentWorker.Replace("--paired-worker", "--supervisor", StringComparison.Ordinal);
            // The two default-level modes remove the RunLevel element from the existing tasks, so
            // definitions that leave the level unset must still be accepted.
            if (mode.StartsWith("default-level", StringComparison.Ordinal))
            {
                original = original.Replace("<RunLevel>LeastPrivilege</RunLevel>", "",
                    StringComparison.Ordinal);
                controller = controller.Replace("<RunLevel>LeastPrivilege</RunLevel>", "",
                    StringComparison.Ordinal);
            }
            // Every mode but first-install starts with both tasks registered and running, plus
            // settings saved with "Old printer". A kept or replaced binding is then visible in the
            // printer name.
            if (mode != "first-install")
            {
                tasks.Register("JalvaRa Print Agent Worker", original);
                tasks.Start("JalvaRa Print Agent Worker");
                tasks.Register("JalvaRa Print Agent Controller", controller);
                tasks.Start("JalvaRa Print Agent Controller");
                PairedPrintSettingsWriter.Save(settings, binding with { Printer = "Old printer" });
            }
            // Both failure flags are one-shot: the fake resets each after it fires once.
            tasks.FailStart = mode is "startup-failure" or "default-level-startup-failure";
            tasks.FailRegister = mode == "register-lost-response";
            var failed = false;
            try
            {
                // The first callback runs inside EnableAsync and throws if either task is still
                // running, so both tasks must be stopped before it is called. In receipt mode it
                // throws PRINT_PENDING_RECEIPT to force the failure path. No account resolver is
                // passed here.
                await PairedPrintStartup.EnableAsync(executable, settings, binding, tasks,
                    () =>
                    {
                        if (tasks.Running("JalvaRa Print Agent Worker")
                            || tasks.Running("JalvaRa Print Agent Controller"))
                            throw new InvalidOperationException();
                        if (mode == "receipt") throw new InvalidOperationException("PRINT_PENDING_RECEIPT");
                    }, () => Task.CompletedTask, "S-1-5-21-111-222-333-444",
                    null);
                // The repeat mode enables a second time over its own result, which must leave a
                // second backup directory.
                if (mode == "repeat")
                    await PairedPrintStartup.EnableAsync(executable, settings, binding, tasks,
                        () => { }, () => Task.CompletedTask, "S-1-5-21-111-222-333-444",
                        null);
            }
            catch (InvalidOperationException) { failed = true; }
            // Exactly the four failing modes must throw; every mode must still end with the worker
            // running. The controller must be running except in first-install, where it was never
            // registered.
            Require(failed == mode is "receipt" or "startup-failure" or "register-lost-response" or "default-level-startup-failure");
            checks++;
            Require(tasks.Running("JalvaRa Print Agent Worker"));
            checks++;
            Require(mode == "first-install" || tasks.Running("JalvaRa Print Agent Controller"));
            checks++;
            // In the failing modes the settings must still name "Old printer" and the worker XML
            // must equal the original. In the other modes both must hold the new values.
            Require(PairedPrintEntryPoint.ReadBinding(settings).Printer ==
                ((mode is "receipt" or "startup-failure" or "register-lost-response" or "default-level-startup-failure") ? "Old printer" : binding.Printer));
            checks++;
            Require(tasks.Read("JalvaRa Print Agent Worker") ==
                ((mode is "receipt" or "startup-failure" or "register-lost-response" or "default-level-startup-failure")
                    ? original : currentWorker));
            checks++;
            Require(mode == "first-install" || tasks.Read("JalvaRa Print Agent Controller") == controller);
            checks++;
            // Each EnableAsync call in these modes must leave exactly one backup directory, so
            // repeat expects two.
            Require(Directory.GetDirectories(Path.Combine(directory, "startup-backups")).Length == (mode == "repeat" ? 2 : 1));
            checks++;
        }
        foreach (var scenario in new[] {
            "named-user", "foreign-user", "elevated", "empty-level", "unknown-level",
            "duplicate-level", "controller-elevated", "controller-empty-level",
            "service-logon", "wrong-command", "wrong-mode" })
        {
            var directory = Path.Combine(root, "startup-fixture", scenario);
            Directory.CreateDirectory(directory);
            var settings = Path.Combine(directory, "paired-settings.json");
            var tasks = new StartupTasks();
            var currentWorker = XmlFor(executable, "S-1-5-21-111-222-333-444");
            // Except in foreign-user, the SID in the existing worker is swapped for
            // SYNTHETIC-PC\Warehouse, which Find resolves back to the expected SID. Each later
            // replacement then breaks one more property of the definition.
            var workerXml = currentWorker.Replace(
                "S-1-5-21-111-222-333-444", scenario == "foreign-user"
                    ? "OTHER-PC\\Warehouse" : "SYNTHETIC-PC\\Warehouse",
                StringComparison.Ordinal).Replace("--paired-worker", "--warehouse-worker", StringComparison.Ordinal);
            if (scenario == "elevated")
                workerXml = workerXml.Replace("LeastPrivilege", "HighestAvailable", StringComparison.Ordinal);
            if (scenario == "empty-level")
                workerXml = workerXml.Replace("LeastPrivilege", "", StringComparison.Ordinal);
            if (scenario == "unknown-level")
                workerXml = workerXml.Replace("LeastPrivilege", "Limited", StringComparison.Ordinal);
            if (scenario == "duplicate-level")
                workerXml = workerXml.Replace("<RunLevel>LeastPrivilege</RunLevel>",
                    "<RunLevel>LeastPrivilege</RunLevel><RunLevel>HighestAvailable</RunLevel>",
                    StringComparison.Ordinal);
            if (scenario == "service-logon")
                workerXml = workerXml.Replace("InteractiveToken", "ServiceAccount", StringComparison.Ordinal);
            if (scenario == "wrong-command")
                workerXml = workerXml.Replace("JalvaRa.PrintAgent.exe", "Unrelated.exe", StringComparison.Ordinal);
            if (scenario == "wrong-mode")
                workerXml = workerXml.Replace("--warehouse-worker", "--unknown-mode", StringComparison.Ordinal);
            // The altered worker and a controller are registered and running before EnableAsync,
            // as an installed agent would be.
            tasks.Register("JalvaRa Print Agent Worker", workerXml);
            tasks.Start("JalvaRa Print Agent Worker");
            var controllerXml = currentWorker.Replace(
                "S-1-5-21-111-222-333-444", "SYNTHETIC-PC\\Warehouse", StringComparison.Ordinal)
                .Replace("--paired-worker", "--supervisor", StringComparison.Ordinal);
            if (scenario == "controller-elevated")
                controllerXml = controllerXml.Replace("LeastPrivilege", "HighestAvailable", StringComparison.Ordinal);
            if (scenario == "controller-empty-level")
                controllerXml = controllerXml.Replace("LeastPrivilege", "", StringComparison.Ordinal);
            tasks.Register("JalvaRa Print Agent Controller", controllerXml);
            tasks.Start("JalvaRa Print Agent Controller");
            PairedPrintSettingsWriter.Save(settings, binding with { Printer = "Old printer" });
            // The stop count is captured so a refused case can be shown to have stopped nothing.
            var stopsBefore = tasks.StopCalls;
            var failed = false;
            try
            {
                // Unlike the mode loop, a resolver is passed here, which is what lets the named
                // account in the existing task be matched to the SID.
                await PairedPrintStartup.EnableAsync(executable, settings, binding, tasks,
                    () => { }, () => Task.CompletedTask, "S-1-5-21-111-222-333-444",
                    account => Find(account));
            }
            catch (InvalidOperationException ex) when (ex.Message == "PRINT_TASK_NOT_RECOGNIZED")
            {
                failed = true;
            }
            // Only named-user may succeed; every other scenario must be refused.
            Require(failed == (scenario is not "named-user"));
            checks++;
            // A refused scenario must leave the worker XML and the saved printer exactly as they
            // were.
            Require(tasks.Read("JalvaRa Print Agent Worker")
                == (scenario is "named-user" ? currentWorker : workerXml));
            checks++;
            Require(PairedPrintEntryPoint.ReadBinding(settings).Printer
                == (scenario is "named-user" ? binding.Printer : "Old printer"));
            checks++;
            Require(scenario is "named-user" || tasks.StopCalls == stopsBefore);
            checks++;
            // A refused scenario must not create a backup directory at all.
            Require(scenario is "named-user" || !Directory.Exists(Path.Combine(directory, "startup-backups")));
            checks++;
        }
        return checks;
    }

    /// <summary>
    /// Every check goes through here, so the first false condition aborts Run with a single fixed
    /// message.
    /// </summary>
    private static void Require(bool value)
    {
        if (!value)
            throw new InvalidOperationException("PRINT_STARTUP_SELF_TEST_FAILED");
    }

    /// <summary>
    /// Resolves only SYNTHETIC-PC\Warehouse; every other name, including OTHER-PC\Warehouse, yields
    /// null.
    /// </summary>
    internal static string? Find(string account) => account == "SYNTHETIC-PC\\Warehouse"
        ? "S-1-5-21-111-222-333-444" : null;

    /// <summary>
    /// An in-memory task store: registered XML is kept by name, and a separate set records which
    /// names are running.
    /// </summary>
    private sealed class StartupTasks : PairedPrintStartup.Tasks
    {
        private readonly Dictionary<string, string> entries = new();
        private readonly HashSet<string> running = new();
        internal bool FailStart;
        internal bool FailRegister;
        internal int StopCalls;
        public string? Read(string name) => entries.GetValueOrDefault(name);
        public bool Running(string name) => running.Contains(name);
        public void Stop(string name) { StopCalls++; running.Remove(name); }
        /// <summary>
        /// The XML is stored before the throw, so the registration takes effect even though the
        /// caller sees a failure.
        /// </summary>
        public void Register(string name, string xml)
        {
            entries[name] = xml;
            if (FailRegister)
            {
                FailRegister = false;
                throw new InvalidOperationException("synthetic lost response after registration");
            }
        }
        /// <summary>
        /// The failed start applies only to the worker and returns without error. The worker simply
        /// never appears as running.
        /// </summary>
        public void Start(string name)
        {
            if (FailStart && name == "JalvaRa Print Agent Worker")
            {
                FailStart = false;
                return;
            }
            running.Add(name);
        }
        /// <summary>
        /// Removing a task drops both its XML and its running state.
        /// </summary>
        public void Remove(string name)
        {
            entries.Remove(name);
            running.Remove(name);
        }
    }
}
