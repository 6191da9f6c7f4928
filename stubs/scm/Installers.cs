// Stand-in for System.Configuration.Install (Installer, TransactedInstaller, InstallContext,
// InstallException) and the service installers of System.ServiceProcess: installing a
// ServiceInstaller writes the service's record where Windows keeps it
// (HKLM\SYSTEM\CurrentControlSet\Services\<name>), uninstalling stops the service and removes it.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace System.Configuration.Install
{
    public class Installer : Component
    {
        public Installer()
        {
            Installers = new InstallerCollection(this);
        }

        public InstallContext Context { get; set; }

        public InstallerCollection Installers { get; }

        public Installer Parent { get; internal set; }

        public virtual void Install(IDictionary stateSaver)
        {
            foreach (var installer in Installers)
            {
                installer.Context = Context;
                installer.Install(stateSaver);
            }
        }

        public virtual void Uninstall(IDictionary savedState)
        {
            foreach (var installer in Installers.Reverse())
            {
                installer.Context = Context;
                installer.Uninstall(savedState);
            }
        }
    }

    public class InstallerCollection : Collection<Installer>
    {
        readonly Installer owner;

        internal InstallerCollection(Installer owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, Installer item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    /// <summary>All of its installers are installed, or, when one fails, those done are uninstalled again.</summary>
    public class TransactedInstaller : Installer
    {
        public override void Install(IDictionary savedState)
        {
            int done = 0;
            try
            {
                foreach (var installer in Installers)
                {
                    installer.Context = Context;
                    installer.Install(savedState);
                    done++;
                }
            }
            catch (Exception e)
            {
                // The .NET TransactedInstaller calls Commit after success and Rollback after a
                // failure. This stub has neither method: on failure it calls Uninstall on the
                // installers that finished, newest first, and ignores any errors they raise.
                foreach (var installer in Installers.Take(done).Reverse())
                {
                    try { installer.Uninstall(savedState); } catch { }
                }
                throw new InvalidOperationException("The installation failed, and the rollback has been performed. " + e.Message, e);
            }
        }
    }

    public class InstallContext
    {
        public InstallContext() : this(null, null) { }

        /// <summary>Command-line arguments "/name=value" (or "-name=value", "/flag") become Parameters.</summary>
        public InstallContext(string logFilePath, string[] commandLine)
        {
            Parameters = new StringDictionary();
            foreach (var arg in commandLine ?? new string[0])
            {
                var a = arg.TrimStart('/', '-');
                int eq = a.IndexOf('=');
                Parameters[eq < 0 ? a : a.Substring(0, eq)] = eq < 0 ? "true" : a.Substring(eq + 1);
            }
            if (!string.IsNullOrEmpty(logFilePath))
                Parameters["logfile"] = logFilePath;
        }

        public StringDictionary Parameters { get; }
    }

    public class InstallException : SystemException
    {
        public InstallException(string message) : base(message) { }
    }
}

namespace System.ServiceProcess
{
    using System.Configuration.Install;

    public class ServiceProcessInstaller : Installer
    {
        public ServiceAccount Account { get; set; } = ServiceAccount.User;

        // Windows grants the account the right to log on as a service here; this host has no such right.
        public override void Install(IDictionary stateSaver) { }

        public override void Uninstall(IDictionary savedState) { }
    }

    public class ServiceInstaller : Installer
    {
        public string ServiceName { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public ServiceStartMode StartType { get; set; } = ServiceStartMode.Manual;

        public bool DelayedAutoStart { get; set; }

        /// <summary>Writes the service record; the image is the context's "assemblypath".</summary>
        public override void Install(IDictionary stateSaver)
        {
            string key = ServiceState.ServicesKey + ServiceName;
            using (var existing = Registry.LocalMachine.OpenSubKey(key))
            {
                if (existing?.GetValue("ImagePath") != null)
                    throw new Win32Exception(1073, $"The specified service already exists: {ServiceName}");
            }
            string image = Path.GetFullPath(Context.Parameters["assemblypath"]);
            var account = Parent?.Installers.OfType<ServiceProcessInstaller>().Select(p => (ServiceAccount?)p.Account).FirstOrDefault();
            using (var record = Registry.LocalMachine.CreateSubKey(key))
            {
                record.SetValue("ImagePath", "\"" + image + "\"", RegistryValueKind.ExpandString);
                record.SetValue("DisplayName", DisplayName ?? ServiceName);
                if (Description != null)
                    record.SetValue("Description", Description);
                record.SetValue("Start", (int)StartType, RegistryValueKind.DWord);
                record.SetValue("DelayedAutostart", DelayedAutoStart ? 1 : 0, RegistryValueKind.DWord);
                record.SetValue("Type", 0x10, RegistryValueKind.DWord);
                record.SetValue("ErrorControl", 1, RegistryValueKind.DWord);
                // An Account of User, the default here as in .NET, becomes LocalSystem in this
                // stub. The .NET ServiceProcessInstaller instead installs the service under a
                // named user account, taking Username and Password or prompting for them.
                record.SetValue("ObjectName", account == ServiceAccount.LocalService ? @"NT AUTHORITY\LocalService"
                    : account == ServiceAccount.NetworkService ? @"NT AUTHORITY\NetworkService" : "LocalSystem");
            }
        }

        /// <summary>Stops the service if it runs and removes its record.</summary>
        public override void Uninstall(IDictionary savedState)
        {
            using (var record = Registry.LocalMachine.OpenSubKey(ServiceState.ServicesKey + ServiceName))
            {
                if (record?.GetValue("ImagePath") == null)
                    throw new Win32Exception(1060, "The specified service does not exist as an installed service");
            }
            var sc = new ServiceController(ServiceName);
            if (sc.CanStop)
            {
                sc.Stop();
                try { sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); } catch (TimeoutException) { }
            }
            Registry.LocalMachine.DeleteSubKeyTree(ServiceState.ServicesKey + ServiceName);
        }
    }
}
