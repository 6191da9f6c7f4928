// Stand-in for "cmd.exe /C sc <verb> <service> ..." as the code runs it: the verbs delete, config
// (displayname=, start=), description and control work on the Service Control Manager stand-in
// (the service records in the registry, the running services' requests). The extra verb
// "sessionchange <service> <logon|logoff> <session>" stands in for the session notifications
// Windows sends services at a logon or logoff. Exit codes are those of sc (Win32 errors).
using System;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Cmd
{
    static class Sc
    {
        const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        static int Main(string[] args)
        {
            // cmd.exe /C sc <verb> <service> [...]
            if (args.Length < 4 || !args[0].Equals("/C", StringComparison.OrdinalIgnoreCase) || !args[1].Equals("sc", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("This stand-in runs only: cmd.exe /C sc <verb> <service> ...");
                return 1;
            }
            string verb = args[2].ToLowerInvariant(), name = args[3];
            var rest = args.Skip(4).ToArray();
            using (var record = Registry.LocalMachine.OpenSubKey(ServicesKey + name, true))
            {
                if (record?.GetValue("ImagePath") == null)
                {
                    Console.WriteLine($"[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.");
                    return 1060;
                }
                try
                {
                    switch (verb)
                    {
                        case "delete":
                            record.Close();
                            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + name);
                            break;
                        case "description":
                            record.SetValue("Description", string.Join(" ", rest));
                            break;
                        case "config":
                            // pairs "option=" "value"
                            for (int i = 0; i + 1 < rest.Length; i += 2)
                            {
                                string option = rest[i].TrimEnd('=').ToLowerInvariant(), value = rest[i + 1];
                                if (option == "displayname")
                                    record.SetValue("DisplayName", value);
                                else if (option == "start")
                                {
                                    record.SetValue("Start", value == "boot" ? 0 : value == "system" ? 1 : value.StartsWith("auto") || value == "delayed-auto" ? 2 : value == "demand" ? 3 : 4, RegistryValueKind.DWord);
                                    record.SetValue("DelayedAutostart", value == "delayed-auto" ? 1 : 0, RegistryValueKind.DWord);
                                }
                            }
                            break;
                        case "control":
                            var sc = new ServiceController(name);
                            if (rest[0].ToLowerInvariant() == "stop")
                                sc.Stop();
                            else
                                sc.ExecuteCommand(int.Parse(rest[0]));
                            break;
                        case "sessionchange":
                            new ServiceController(name).SendSessionChange(rest[0].ToLowerInvariant() == "logon" ? SessionChangeReason.SessionLogon : SessionChangeReason.SessionLogoff, int.Parse(rest[1]));
                            break;
                        default:
                            Console.Error.WriteLine($"sc {verb}: not part of this stand-in");
                            return 87;
                    }
                }
                catch (InvalidOperationException e)
                {
                    Console.WriteLine($"[SC] {verb} FAILED: {e.Message}");
                    return (e.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode ?? 1;
                }
            }
            Console.WriteLine($"[SC] {verb} SUCCESS");
            return 0;
        }
    }
}
