/*
 * Command-line driver that takes the job from the first argument, passes the rest to Run and
 * drives one agent component per job. The components cover resource monitors, device and network
 * queries, shutdown, file and process helpers, agent deployment, and endpoint security installers
 * and connectors. Any IndexOutOfRangeException ends in the usage text and exit code 2, whether
 * from a missing argument or thrown on purpose for an unknown job or action. Monitors go through
 * RunMonitor, which sets the data before Initialize and Execute. Security jobs go through
 * Security, which finishes installer actions before touching the connector.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.Deployment;
using AlveNix.Cag.Core.Agent.EndpointSecurity;
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Webroot;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;
using MacAgent;
using MacAgent.Deployment;
using MacAgent.EndpointSecurity;
using MacAgent.EndpointSecurity.Webroot;
using MacAgent.Monitoring;
using MacAgent.Network;
using MacAgent.SystemProfiler;

namespace AlveNix.Example
{
    /// <summary>
    /// The host's part: for the job named on the command line, creates the Mac class as the agent core
    /// would, hands it the arguments, calls it and prints what comes back.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Written to standard error whenever an argument is missing or unrecognized.
        /// </summary>
        private const string Usage = "usage: AlveNix.exe cpu|memory [process] | disk pct|mb [disk...] | lastuser | customfields | deviceinfo"
            + " | filenames name... | nic | arp | chassis [modelID] | shutdown | restart | logoff | owner file | execperm file"
            + " | processes | killchildren pid | agentprocess | deploy url host user password"
            + " | webroot find|uninstall|status|statistics|threats | webroot install url key language [proxyhost port auth [user password]]"
            + " | kaspersky find|status|statistics|items | kaspersky uninstall url account | kaspersky license key | kaspersky import file";

        private static int Main(string[] args)
        {
            // Only IndexOutOfRangeException is caught; other failures, such as FormatException
            // from int.Parse, propagate out of Main.
            try
            {
                // With no arguments the job is empty, which falls to the default case and so to
                // the usage text.
                Run(args.Length > 0 ? args[0] : string.Empty, args.Skip(1).ToArray());
                return 0;
            }
            catch (IndexOutOfRangeException)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
        }

        private static void Run(string job, string[] a)
        {
            switch (job)
            {
                case "cpu":
                case "memory":
                    var usage = job == "cpu" ? ResourceUsageType.CPU : ResourceUsageType.Memory;
                    // A process name as the second argument selects per-process data; without one,
                    // system-wide performance data is used for the same usage type.
                    RunMonitor(new ResourceMonitor(), a.Length > 0
                        ? new ProcessResourceMonitorData { UsageType = usage, ProcessName = a[0] }
                        : (ResourceMonitorData)new PerformanceResourceMonitorData { UsageType = usage });
                    break;
                case "disk":
                    // The first argument picks the measure, and anything other than mb means
                    // percent. The remaining names choose the condition: none gives All, one gives
                    // Specific, two or more give NonSpecific. E.g. "disk mb x y" gives
                    // FreeMegabytes, NonSpecific and Disks [x, y].
                    var disks = a.Skip(1).ToArray();
                    RunMonitor(new ResourceMonitor(), new DiskPerformanceResourceMonitorData
                    {
                        MeasureType = a[0] == "mb" ? DiskMeasurementType.FreeMegabytes : DiskMeasurementType.PercentageFreeDiskSpace,
                        SearchCondition = disks.Length == 0 ? DiskSearchCondition.All : disks.Length == 1 ? DiskSearchCondition.Specific : DiskSearchCondition.NonSpecific,
                        Disks = disks
                    });
                    break;
                case "lastuser":
                    // No monitor data is passed, so RunMonitor calls Initialize with a null
                    // MonitorData entry.
                    RunMonitor(new MacAgent_Mono.LastLoggedInUserMonitor(), null);
                    break;
                case "customfields":
                    Console.WriteLine(new MacAgent.Monitoring.CustomFieldsMonitor().AuditInstance);
                    break;
                case "deviceinfo":
                    var info = new MacAgent_Mono.DeviceInfo();
                    Console.WriteLine("LastReboot (uptime): {0}", info.LastReboot);
                    Console.WriteLine("IsServerOS: {0}, USB mass storage: {1}", info.IsServerOS, info.USBMassStoragePluggedIn());
                    break;
                case "filenames":
                    var validator = new FileTransferNameValidator();
                    foreach (var name in a)
                        Console.WriteLine("{0}: valid {1}, suggested '{2}'", name, validator.ValidateFileName(name), validator.SuggestFileRename(name));
                    break;
                case "nic":
                    foreach (var nic in new MacNicFilter(new ProcessExecutor()).PhysicalInterfaces())
                        Console.WriteLine("{0} {1}", nic.Name, nic.GetPhysicalAddress());
                    break;
                case "arp":
                    foreach (var entry in new ArpTable().GetEntries())
                        Console.WriteLine("{0} {1}", entry.Address, entry.MacAddress);
                    break;
                case "chassis":
                    var resolver = new ChassisTypeResolverService(new SystemProfilerService(new ProcessExecutor()));
                    // FirstOrDefault gives null when no model ID is given.
                    Console.WriteLine("Chassis type: {0}", resolver.ResolveChassisType(a.FirstOrDefault()));
                    break;
                case "shutdown":
                case "restart":
                case "logoff":
                    var shutdown = new DeviceShutdown();
                    // All three use ShutdownOption.Normal, and whatever the call returns is
                    // printed.
                    Console.WriteLine(job == "shutdown" ? shutdown.ShutdownDevice(ShutdownOption.Normal)
                        : job == "restart" ? shutdown.RestartDevice(ShutdownOption.Normal) : shutdown.LogoffDevice(ShutdownOption.Normal));
                    break;
                case "owner":
                    Console.WriteLine(new MacFileSystemInfoHelper().GetFileOwner(a[0]));
                    break;
                case "execperm":
                    new ExecuteFilePermission().Execute(a[0]);
                    // The permissions are read after Execute, so the output shows the file as
                    // Execute left it.
                    Console.WriteLine(new Mono.Unix.UnixFileInfo(a[0]).FileAccessPermissions);
                    break;
                case "processes":
                    foreach (var process in new ProcessSupport().GetAllProcesses())
                        Console.WriteLine("{0} {1} {2}", process.Id, process.Name, process.FileName);
                    break;
                case "killchildren":
                    new ProcessSupport().KillChildren(int.Parse(a[0]));
                    break;
                case "agentprocess":
                    ICagProcess cagProcess = new CagProcess(new ARDVncSetup());
                    // Runs the start and stop hooks back to back with nothing in between.
                    cagProcess.Starting();
                    cagProcess.Stopping();
                    Console.WriteLine("Agent process started and stopped");
                    break;
                case "deploy":
                    // Needs four arguments in the order server URL, host, user, password; fewer
                    // throws IndexOutOfRangeException and prints usage.
                    Deploy(a[0], a[1], a[2], a[3]);
                    break;
                case "webroot":
                    // Install reads positional arguments: url, key and language are required,
                    // while proxy host, port, auth, user and password are optional in that order
                    // and default to null or 0. E.g. "webroot install u k en proxy 8080" gives
                    // port 8080 and auth 0. Other actions get empty options.
                    Security(new WebrootSecurityFactory(), EndpointSecuritySoftware.WR9, a, a[0] == "install" ? new WebrootDeploymentOptions
                    {
                        InstallerBaseUrl = a[1], ProductKey = a[2], Language = a[3],
                        ProxyHost = a.Length > 4 ? a[4] : null, ProxyPort = a.Length > 5 ? int.Parse(a[5]) : 0,
                        ProxyAuth = a.Length > 6 ? int.Parse(a[6]) : 0,
                        ProxyUser = a.Length > 7 ? a[7] : null, ProxyPass = a.Length > 8 ? a[8] : null
                    } : new WebrootDeploymentOptions());
                    break;
                case "kaspersky":
                    // Only uninstall reads a URL, from the second argument; Security reads its
                    // third argument as the account.
                    Security(new MacKasperskyCommandLineFactory(), EndpointSecuritySoftware.KasperskyEndpointSecurityForMAC10, a,
                        new DeploymentOptionsBase { InstallerBaseUrl = a[0] == "uninstall" ? a[1] : null });
                    break;
                default:
                    throw new IndexOutOfRangeException();
            }
        }

        private static void RunMonitor(Monitor monitor, ResourceMonitorData data)
        {
            // Only monitors of this generic type get MonitorData set directly; every monitor also
            // receives the data through the Hashtable under the MonitorData key.
            var resourceMonitor = monitor as Monitor<ResourceMonitorData, ResourceMonitorAlert>;
            if (resourceMonitor != null)
                resourceMonitor.MonitorData = data;
            // Initialize comes before Execute, and the alerts Execute produced are read from
            // AlertsQueue afterwards.
            monitor.Initialize(new Hashtable { { "MonitorData", data } });
            monitor.Execute();
            foreach (var alert in monitor.AlertsQueue)
                Console.WriteLine(alert);
        }

        private static void Deploy(string serverUrl, string host, string user, string password)
        {
            IDeployComponentsFactory factory = new MacAgentDeployComponentsFactory();
            // The setup file is downloaded first into a fixed folder under the temp path, and the
            // returned path becomes the workflow's executable.
            var setupFile = factory.CreateAgentRepository().Download(serverUrl, Path.Combine(Path.GetTempPath(), "AlveNixDeploy"));
            var context = factory.CreateContext();
            context.Host = host;
            context.Credentials = new DeploymentCredentials { Username = user, Password = password };
            context.Executable = new DeploymentExecutable { Filename = setupFile };
            // The context is filled in fully before CreateWorkflow, and Initialize runs before
            // Start.
            var workflow = factory.CreateWorkflow(context);
            workflow.Initialize();
            workflow.Start();
        }

        private static void Security(ISecurityFactory factory, EndpointSecuritySoftware product, string[] a, DeploymentOptionsBase options)
        {
            // Installer and connector are both created and disposed for every action, even when
            // only one of them is used.
            using (var installer = factory.MakeInstaller())
            using (var connector = factory.MakeConnector())
            {
                // Installer actions return here, so the connector is never initialized for them.
                switch (a[0])
                {
                    case "find":
                        var found = installer.CheckCompatibleProducts(options);
                        Console.WriteLine(found == null ? "No compatible product" : string.Format("{0} {1} {2}", found.SecuritySoftware, found.Version, found.Compatibility));
                        return;
                    case "install":
                        Print(installer.Install(options));
                        return;
                    case "uninstall":
                        // The account is set through a cast to SecuritySoftwareInstallerBase, so
                        // an installer of another type throws InvalidCastException here.
                        if (a.Length > 2)
                            ((SecuritySoftwareInstallerBase)installer).AccountUid = a[2];
                        Print(installer.UninstallSecuritySofware(options));
                        return;
                }

                // Every connector action is preceded by Initialize for the given product; its
                // result is only printed, so the action runs whatever it reports.
                Console.WriteLine("Initialize: {0}", connector.Initialize(product));
                switch (a[0])
                {
                    case "status":
                        var status = connector.GetAppStatus();
                        Console.WriteLine("State {0}, reboot required {1}", status.State, status.RebootInfo != null && status.RebootInfo.RebootRequired);
                        break;
                    case "statistics":
                        foreach (var value in connector.GetAppStatistics().Values)
                            Console.WriteLine("{0}: {1}", value.Key, value.Value);
                        break;
                    case "threats":
                    case "items":
                        // Both actions list detected threats first and then quarantine, passing 0
                        // and int.MaxValue to GetStoredItems for each container.
                        foreach (var container in new[] { StoredItemContainer.DETECTED_THREATS, StoredItemContainer.QUARANTINE })
                            foreach (var item in connector.GetStoredItems(container, 0, int.MaxValue))
                                Console.WriteLine("{0} {1} {2} {3}", item.Container, item.Status, item.VirusName, item.RestorePath);
                        break;
                    case "license":
                        Console.WriteLine(connector.SetLicense(new SecurityProductLicense { Type = LicenseType.KEY, Key = a[1] }));
                        break;
                    case "import":
                        Console.WriteLine(connector.ImportPolicy(a[1]));
                        break;
                    default:
                        // An unknown action gets here only after the connector was initialized,
                        // then unwinds to the usage text.
                        throw new IndexOutOfRangeException();
                }
            }
        }

        private static void Print(InstallResult result)
        {
            // The exception message, if any, is appended straight after the standard output with
            // no separator.
            Console.WriteLine("{0} exit {1} {2}{3}", result.ReturnCode, result.ExitCode, result.ProcessStdOut, result.Exception == null ? string.Empty : result.Exception.Message);
        }
    }
}
