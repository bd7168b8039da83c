using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;
using MacAgent;
using MacAgent.Monitoring;
using MacAgent.Network;
using MacAgent.SystemProfiler;
using MacAgent_Mono;
using Xunit;

namespace UnitTests
{
    /// <summary>
    /// One test a job: the Mac classes, called as the host calls them, over this machine through stubs/macos.
    /// </summary>
    public class DeviceJobsTests : DeviceTest
    {
        /// <summary>
        /// The data is set both on the property and under "MonitorData" in Initialize's table. The
        /// monitor runs once, and its queued alerts are returned.
        /// </summary>
        private static IEnumerable<MonitorAlert> Alerts(Monitor<ResourceMonitorData, ResourceMonitorAlert> monitor, ResourceMonitorData data)
        {
            monitor.MonitorData = data;
            monitor.Initialize(new Hashtable { ["MonitorData"] = data });
            monitor.Execute();
            return monitor.AlertsQueue;
        }

        internal static ResourceMonitorAlert Run(Monitor<ResourceMonitorData, ResourceMonitorAlert> monitor, ResourceMonitorData data)
        {
            // Fails the test unless exactly one alert was queued.
            return (ResourceMonitorAlert)Assert.Single(Alerts(monitor, data));
        }

        private static float Usage(ResourceUsageType type, string process)
        {
            // A null process measures the whole system; otherwise the named process is measured.
            var data = process == null ? (ResourceMonitorData)new PerformanceResourceMonitorData() : new ProcessResourceMonitorData { ProcessName = process };
            data.UsageType = type;
            return Run(new ResourceMonitor(), data).Sample;
        }

        [Fact]
        public void CpuAndMemoryMonitorsMeasureSystemAndNamedProcess()
        {
            // exec replaces the shell, so the process named "yes" is this child itself and Kill
            // ends it.
            using (var busy = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec yes > /dev/null\"") { UseShellExecute = false }))
            {
                try
                {
                    Assert.InRange(Usage(ResourceUsageType.CPU, null), 0.1f, 100f);
                    // a process's %CPU is per core and may pass 100 by the sampling jitter
                    Assert.InRange(Usage(ResourceUsageType.CPU, "yes"), 25f, 150f);
                    var system = Usage(ResourceUsageType.Memory, null);
                    Assert.InRange(system, 0.1f, 100f);
                    // The process's memory share must be above zero and no larger than the
                    // system's.
                    Assert.InRange(Usage(ResourceUsageType.Memory, "yes"), 1e-6f, system);
                }
                finally
                {
                    busy.Kill();
                }
            }
        }

        [Theory]
        [InlineData(DiskSearchCondition.Specific, DiskMeasurementType.PercentageFreeDiskSpace)]
        [InlineData(DiskSearchCondition.Specific, DiskMeasurementType.FreeMegabytes)]
        [InlineData(DiskSearchCondition.All, DiskMeasurementType.PercentageFreeDiskSpace)]
        [InlineData(DiskSearchCondition.All, DiskMeasurementType.FreeMegabytes)]
        [InlineData(DiskSearchCondition.NonSpecific, DiskMeasurementType.PercentageFreeDiskSpace)]
        [InlineData(DiskSearchCondition.NonSpecific, DiskMeasurementType.FreeMegabytes)]
        public void DiskMonitorMeasuresFreeSpace(DiskSearchCondition condition, DiskMeasurementType measure)
        {
            // Two disks are listed so that Specific (first only) and NonSpecific (each one) give
            // different alert counts.
            var data = new DiskPerformanceResourceMonitorData { Disks = new[] { "/", "/dev/shm" }, SearchCondition = condition, MeasureType = measure };

            // an alert a disk: the specific one, each non-specific one, or all of them together
            var alerts = Alerts(new ResourceMonitor(), data).Cast<DiskPerformanceResourceMonitorAlert>().ToList();
            // All yields one alert with an empty InstanceName.
            Assert.Equal(condition == DiskSearchCondition.All ? new[] { "" } : data.Disks.Take(condition == DiskSearchCondition.Specific ? 1 : 2), alerts.Select(a => a.InstanceName));
            foreach (var alert in alerts)
            {
                var drives = condition == DiskSearchCondition.All ? DriveInfo.GetDrives().Where(d => d.IsReady).ToArray() : new[] { new DriveInfo(alert.InstanceName) };
                // For All, free and total space are summed over every ready drive.
                double free = drives.Sum(d => d.AvailableFreeSpace);
                // the host's free-space unit is megabytes / 1024
                var expected = measure == DiskMeasurementType.FreeMegabytes ? free / 1024 / 1024 / 1024 : free * 100 / drives.Sum(d => d.TotalSize);
                // The tolerance is 1% plus 0.01, since free space can change between the monitor's
                // reading and this one.
                Assert.InRange(alert.Sample, expected * 0.99 - 0.01, expected * 1.01 + 0.01);
            }
        }

        [Theory]
        [InlineData("root     ttys000  Aug  1 08:55\nadmin    console  Aug  1 09:00\n", "admin")]
        [InlineData("root     ttys000  Aug  1 08:55\n", null)]
        public void LastLoggedInUserIsTheConsoleSession(string who, string user)
        {
            // Only a console line names the user; without one, no alert is raised.
            WriteDevice("who", who);
            var monitor = new LastLoggedInUserMonitor();

            monitor.Execute();

            Assert.Equal(user, monitor.AlertsQueue.Cast<LastLoggedInUserAlert>().SingleOrDefault()?.UserName);
        }

        [Fact]
        public void LastRebootIsTheUptime()
        {
            // The first field of /proc/uptime is the seconds since boot. A 5 s margin covers the
            // time between the two readings.
            var uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);

            Assert.InRange(new DeviceInfo().LastReboot.TotalSeconds, uptime - 5, uptime + 5);
        }

        [Fact]
        public void NicFilterKeepsTheHardwareInterfaces()
        {
            // Hardware interfaces have a device link under /sys/class/net; virtual ones such as lo
            // do not.
            var hardware = Directory.GetDirectories("/sys/class/net").Where(d => Directory.Exists(Path.Combine(d, "device"))).Select(Path.GetFileName);

            var found = new MacNicFilter(new ProcessExecutor()).PhysicalInterfaces().Select(n => n.Name);

            Assert.Equal(hardware.OrderBy(n => n), found.OrderBy(n => n));
        }

        [Fact]
        public void ArpTableListsResolvedNeighboursOnly()
        {
            // an unresolved entry for an unused on-link address, added without sending anything: (incomplete)
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .First(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            var address = nic.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address.GetAddressBytes();
            // Host 253 in the interface's /24 is taken as an on-link address that nothing uses.
            address[3] = 253;
            var neighbour = string.Format("{0} dev {1}", new IPAddress(address), nic.Name);
            // "nud failed" adds the entry without any probe, and /proc/net/arp shows it with flags
            // 0x0.
            Process.Start("ip", "neigh replace " + neighbour + " nud failed").WaitForExit();

            var entries = new ArpTable().GetEntries();

            var rows = File.ReadAllLines("/proc/net/arp").Skip(1).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
            Assert.Contains(rows, r => r[0] == new IPAddress(address).ToString() && r[2] == "0x0");
            // Octets are padded to two digits to match the format of /proc/net/arp.
            Assert.Equal(rows.Where(r => r[2] != "0x0").Select(r => r[0] + " " + r[3]),
                entries.Select(e => e.Address + " " + string.Join(":", e.MacAddress.Split(':').Select(o => o.PadLeft(2, '0')))));
            Process.Start("ip", "neigh del " + neighbour).WaitForExit();
        }

        [Fact]
        public void ChassisTypeComesFromMachineNameAndIsCached()
        {
            WriteDevice("hardware", "machine_name=MacBook Pro\nmachine_model=iMac20,1\n");
            var resolver = new ChassisTypeResolverService(new SystemProfilerService(new ProcessExecutor()));

            // machine_name decides, not machine_model or the fallback model ID.
            Assert.Equal("27", resolver.ResolveChassisType("Macmini9,1"));
            WriteDevice("hardware", "machine_name=iMac\n");
            // This is still "27" after machine_name changes, which shows the first result is
            // cached.
            Assert.Equal("27", resolver.ResolveChassisType());
        }

        [Fact]
        public void ShutdownRestartAndLogoffReachOnlyTheStandIn()
        {
            // MapPath prefixes CAG_ROOT, so the shutdown command runs from stubs/macos.
            Assert.Equal(CagRoot + DeviceShutdown.ShutdownPath, ProcessExecutor.MapPath(DeviceShutdown.ShutdownPath));
            FileUtil.SilentDelete(DevicePath("shutdown.log"));
            var shutdown = new DeviceShutdown();

            Assert.True(shutdown.ShutdownDevice(ShutdownOption.Normal));
            Assert.True(shutdown.RestartDevice(ShutdownOption.Force));
            Assert.True(shutdown.LogoffDevice(ShutdownOption.Normal));

            // One line is logged per call, in call order.
            Assert.Equal(new[] { "-h now", "-r now", "-k" }, File.ReadAllLines(DevicePath("shutdown.log")));
        }
    }
}
