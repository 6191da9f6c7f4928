// Stand-in for the Windows Task Scheduler, in the TaskScheduler package's classes that the code
// calls (TaskService, TaskFolder, Task, TaskDefinition, TimeTrigger, ExecAction). Registered tasks
// are kept as Task Scheduler XML, one file per task, in the folder "Tasks" beside the registry
// store (MONO_REGISTRY_PATH), as Windows keeps them in System32\Tasks. Nothing runs them here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    /// <summary>
    /// Keeps registered tasks as XML files in one store folder and reads them back.
    /// TaskFolder.RegisterTaskDefinition sets the user and logon type on the definition and writes
    /// it through TaskDefinition.Save. TaskService.FindTask rebuilds a task from its file through
    /// TaskDefinition.Load, and DeleteTask removes the file. Store creates its folder each time it
    /// is read, so no call has to prepare it. Save writes every trigger as a time trigger and keeps
    /// only exec actions.
    /// </summary>
    public sealed class TaskService : IDisposable
    {
        internal static string Store
        {
            get
            {
                var dir = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? Path.GetTempPath(), "Tasks");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public TaskFolder RootFolder => new TaskFolder();

        public TaskDefinition NewTask() => new TaskDefinition();

        /// <summary>The task of that name, or null (the store has only the root folder).</summary>
        public Task FindTask(string name, bool searchAllFolders = true)
        {
            // searchAllFolders is ignored here, and the name is used as a file name in the store;
            // the library instead looks up a task of that name in the folder tree.
            var file = Path.Combine(Store, name);
            return File.Exists(file) ? new Task(name, TaskDefinition.Load(XDocument.Load(file).Root)) : null;
        }

        /// <summary>
        /// Disposing does nothing here, unlike the library's TaskService, which releases its
        /// connection to Task Scheduler.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class TaskFolder : IDisposable
    {
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            return RegisterTaskDefinition(path, definition, TaskCreation.CreateOrUpdate, definition.UserId, null, definition.LogonType, null);
        }

        /// <summary>
        /// password and sddl are ignored here, unlike the library, which passes them to Task
        /// Scheduler with the registration.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId, string password = null, TaskLogonType logonType = TaskLogonType.S4U, string sddl = null)
        {
            var file = Path.Combine(TaskService.Store, path);
            if (createType == TaskCreation.Create && File.Exists(file))
                throw new IOException($"Cannot create a file when that file already exists: {path}");
            if (createType == TaskCreation.Update && !File.Exists(file))
                throw new FileNotFoundException($"The system cannot find the file specified: {path}");
            definition.UserId = userId;
            definition.LogonType = logonType;
            definition.Save().Save(file);
            return new Task(path, definition);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            var file = Path.Combine(TaskService.Store, name);
            if (File.Exists(file))
                File.Delete(file);
            else if (exceptionOnNotExists)
                throw new FileNotFoundException($"The system cannot find the file specified: {name}");
        }

        public void Dispose() { }
    }

    public sealed class Task : IDisposable
    {
        internal Task(string name, TaskDefinition definition)
        {
            Name = name;
            Definition = definition;
        }

        public string Name { get; }

        public TaskDefinition Definition { get; }

        public void Dispose() { }
    }

    public sealed class TaskDefinition
    {
        static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();

        public TriggerCollection Triggers { get; } = new TriggerCollection();

        public TaskSettings Settings { get; } = new TaskSettings();

        public ActionCollection Actions { get; } = new ActionCollection();

        internal string UserId { get; set; }

        internal TaskLogonType LogonType { get; set; } = TaskLogonType.S4U;

        // Task Scheduler XML, the elements this stand-in keeps
        internal XElement Save()
        {
            return new XElement(Ns + "Task", new XAttribute("version", "1.2"),
                new XElement(Ns + "RegistrationInfo", new XElement(Ns + "Description", RegistrationInfo.Description)),
                new XElement(Ns + "Triggers", Triggers.Select(t => new XElement(Ns + "TimeTrigger",
                    new XElement(Ns + "StartBoundary", t.StartBoundary.ToString("s")),
                    new XElement(Ns + "Repetition", new XElement(Ns + "Interval", XmlConvert.ToString(t.Repetition.Interval)))))),
                new XElement(Ns + "Principals", new XElement(Ns + "Principal",
                    new XElement(Ns + "UserId", UserId), new XElement(Ns + "LogonType", LogonType))),
                new XElement(Ns + "Settings",
                    new XElement(Ns + "DisallowStartIfOnBatteries", Settings.DisallowStartIfOnBatteries),
                    new XElement(Ns + "StopIfGoingOnBatteries", Settings.StopIfGoingOnBatteries),
                    new XElement(Ns + "RunOnlyIfIdle", Settings.RunOnlyIfIdle),
                    new XElement(Ns + "RunOnlyIfNetworkAvailable", Settings.RunOnlyIfNetworkAvailable),
                    new XElement(Ns + "StartWhenAvailable", Settings.StartWhenAvailable),
                    new XElement(Ns + "ExecutionTimeLimit", XmlConvert.ToString(Settings.ExecutionTimeLimit))),
                new XElement(Ns + "Actions", Actions.OfType<ExecAction>().Select(a => new XElement(Ns + "Exec",
                    new XElement(Ns + "Command", a.Path), new XElement(Ns + "Arguments", a.Arguments), new XElement(Ns + "WorkingDirectory", a.WorkingDirectory)))));
        }

        internal static TaskDefinition Load(XElement task)
        {
            var td = new TaskDefinition();
            td.RegistrationInfo.Description = (string)task.Element(Ns + "RegistrationInfo").Element(Ns + "Description");
            foreach (var t in task.Element(Ns + "Triggers").Elements(Ns + "TimeTrigger"))
            {
                var trigger = new TimeTrigger { StartBoundary = DateTime.Parse((string)t.Element(Ns + "StartBoundary")) };
                trigger.Repetition.Interval = XmlConvert.ToTimeSpan((string)t.Element(Ns + "Repetition").Element(Ns + "Interval"));
                td.Triggers.Add(trigger);
            }
            var principal = task.Element(Ns + "Principals").Element(Ns + "Principal");
            td.UserId = (string)principal.Element(Ns + "UserId");
            td.LogonType = (TaskLogonType)Enum.Parse(typeof(TaskLogonType), (string)principal.Element(Ns + "LogonType"));
            var s = task.Element(Ns + "Settings");
            td.Settings.DisallowStartIfOnBatteries = (bool)s.Element(Ns + "DisallowStartIfOnBatteries");
            td.Settings.StopIfGoingOnBatteries = (bool)s.Element(Ns + "StopIfGoingOnBatteries");
            td.Settings.RunOnlyIfIdle = (bool)s.Element(Ns + "RunOnlyIfIdle");
            td.Settings.RunOnlyIfNetworkAvailable = (bool)s.Element(Ns + "RunOnlyIfNetworkAvailable");
            td.Settings.StartWhenAvailable = (bool)s.Element(Ns + "StartWhenAvailable");
            td.Settings.ExecutionTimeLimit = XmlConvert.ToTimeSpan((string)s.Element(Ns + "ExecutionTimeLimit"));
            foreach (var a in task.Element(Ns + "Actions").Elements(Ns + "Exec"))
                td.Actions.Add(new ExecAction((string)a.Element(Ns + "Command"), (string)a.Element(Ns + "Arguments"), (string)a.Element(Ns + "WorkingDirectory")));
            return td;
        }
    }

    public sealed class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public sealed class TaskSettings
    {
        public bool StopIfGoingOnBatteries { get; set; } = true;
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public bool RunOnlyIfIdle { get; set; }
        public bool RunOnlyIfNetworkAvailable { get; set; }
        public bool StartWhenAvailable { get; set; }
        public TimeSpan ExecutionTimeLimit { get; set; } = TimeSpan.FromHours(72);
    }

    public abstract class Trigger
    {
        public DateTime StartBoundary { get; set; }

        public RepetitionPattern Repetition { get; } = new RepetitionPattern();
    }

    public sealed class TimeTrigger : Trigger { }

    public sealed class RepetitionPattern
    {
        public TimeSpan Interval { get; set; }
    }

    public sealed class TriggerCollection : List<Trigger> { }

    public abstract class Action { }

    public sealed class ExecAction : Action
    {
        public ExecAction(string path, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; }

        public string Arguments { get; }

        public string WorkingDirectory { get; }
    }

    public sealed class ActionCollection : List<Action> { }

    public enum TaskCreation
    {
        Create = 2,
        Update = 4,
        CreateOrUpdate = 6,
        Disable = 8,
        DontAddPrincipalAce = 0x10,
        IgnoreRegistrationTriggers = 0x20
    }

    public enum TaskLogonType
    {
        None = 0,
        Password = 1,
        S4U = 2,
        InteractiveToken = 3,
        Group = 4,
        ServiceAccount = 5,
        InteractiveTokenOrPassword = 6
    }
}
