using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.Monitoring;
using AlveNix.Cag.Core.Util;
using MacAgent.Monitoring;
using MacAgent.SystemProfiler;
using Xunit;

namespace UnitTests
{
    /// <summary>
    /// The rules the jobs rest on: top's output, the monitors' threshold, fail-sample and resolve paths, the chassis type order.
    /// </summary>
    public class MonitorRulesTests : DeviceTest
    {
        [Fact]
        public void TopHeadersGiveCpuAndMemoryUsage()
        {
            var info = TopHeadersInfo.ParseFromText(new List<string>
            {
                "Processes: 80 total, 1 running, 79 sleeping, 190 threads",
                "CPU usage: 3.00% user, 1.50% sys, 95.50% idle",
                "PhysMem: 12G used, 3M unused."
            });

            Assert.Equal(4.5f, info.CpuUsage, 3);
            Assert.Equal(12e9f, info.MemoryUsage);
        }

        [Theory]
        [InlineData("12M", 12000000L)]
        [InlineData("340K", 340000L)]
        [InlineData("1G", 1000000000L)]
        [InlineData("N/A", 0L)]
        [InlineData("5678", 5678L)]
        public void TopProcessLineIsReadAtTheHeaderColumns(string vprvt, long ram)
        {
            const string header = "PID     COMMAND          %CPU   TIME       #TH  VPRVT  VSIZE";
            var line = string.Format("{0,-8}{1,-17}{2,-7}{3,-11}{4,-5}{5,-7}{6}", "4242*", "kernel task", "12.5", "00:01.20", "3", vprvt, "4980K");

            var info = TopProcessInfo.ParseFromString(header, line);

            Assert.Equal(4242, info.PID);
            Assert.Equal("kernel task", info.Command);
            Assert.Equal(12.5f, info.CpuUsage);
            Assert.Equal(ram, info.RamUsage);
        }

        [Fact]
        public void TopDecimalsAreReadWithAPointInAnyCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(4.5f, TopHeadersInfo.ParseFromText(new List<string> { "CPU usage: 3.00% user, 1.50% sys, 95.50% idle" }).CpuUsage, 3);
                Assert.Equal(12.5f, TopProcessInfo.ParseFromString("PID  COMMAND  %CPU  TIME      #TH  VPRVT  VSIZE", "42   yes      12.5  00:01.20  1    12M    40M").CpuUsage);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData(ResourceUsageType.CPU)]
        [InlineData(ResourceUsageType.Memory)]
        public void UsageMonitorAlertsAfterFailSamplesAndAutoResolves(ResourceUsageType type)
        {
            var data = new PerformanceResourceMonitorData { UsageType = type, RespondOnThresholdOnly = true, ThreshHold = -1, FailSampleCount = 1, AutoResolveMinutes = 5 };
            Monitor<ResourceMonitorData, ResourceMonitorAlert> monitor = type == ResourceUsageType.CPU ? new CPUUsageMonitor() : (Monitor<ResourceMonitorData, ResourceMonitorAlert>)new MemoryUsageMonitor();
            monitor.Initialize(new System.Collections.Hashtable { ["MonitorData"] = data });

            monitor.Execute();
            Assert.Empty(monitor.AlertsQueue);
            monitor.Execute();
            Assert.Equal(AlertStatus.Active, Assert.Single(monitor.AlertsQueue).AlertStatus);

            // below the threshold again: an alert older than AutoResolveMinutes is resolved
            data.ThreshHold = 1000;
            var old = new PerformanceResourceMonitorAlert(0, DateTime.UtcNow.AddMinutes(-6), MonitorSchedule.Enable, 0, false, false, 5, -1, type, 1);
            monitor.AlertsQueue = new List<MonitorAlert> { old };
            monitor.Execute();
            Assert.Equal(AlertStatus.Resolved, Assert.Single(monitor.AlertsQueue).AlertStatus);
        }

        [Theory]
        [InlineData("/", DiskSearchCondition.Specific)]
        [InlineData("System", DiskSearchCondition.Specific)]
        [InlineData("/", DiskSearchCondition.NonSpecific)]
        public void DiskMonitorAlertsUnderThresholdAndResolvesAboveIt(string disk, DiskSearchCondition condition)
        {
            var data = new DiskPerformanceResourceMonitorData
            {
                Disks = new[] { disk },
                SearchCondition = condition,
                MeasureType = DiskMeasurementType.PercentageFreeDiskSpace,
                RespondOnThresholdOnly = true,
                ThreshHold = 101
            };
            var monitor = new ResourceMonitor();
            var alert = (DiskPerformanceResourceMonitorAlert)DeviceJobsTests.Run(monitor, data);
            Assert.Equal(("/", AlertStatus.Active), (alert.InstanceName, alert.AlertStatus));

            data.ThreshHold = 0;
            monitor.Execute();
            Assert.Equal(AlertStatus.Resolved, Assert.Single(monitor.AlertsQueue).AlertStatus);
        }

        [Fact]
        public void DiskMonitorCountsTheFailSamplesOfEachDisk()
        {
            // a full disk and an empty one: only the full one is under 50 % free, and alerts at its second fail sample
            var data = new DiskPerformanceResourceMonitorData { Disks = new string[0], SearchCondition = DiskSearchCondition.NonSpecific, RespondOnThresholdOnly = true, ThreshHold = 50, FailSampleCount = 1 };
            var monitor = new ResourceMonitor { MonitorData = data };
            monitor.ResourceCounters.Add(new OSXDiskResourceCounter("full", disk => 0f, COUNTER_OPERAND.GREATER_THAN));
            monitor.ResourceCounters.Add(new OSXDiskResourceCounter("empty", disk => 100f, COUNTER_OPERAND.GREATER_THAN));

            monitor.Execute();
            Assert.Empty(monitor.AlertsQueue);
            monitor.Execute();
            Assert.Equal(0f, ((ResourceMonitorAlert)Assert.Single(monitor.AlertsQueue)).Sample);
        }

        [Theory]
        [InlineData("machine_name=Mac\nmachine_model=Mac14,2\n", "iMac20,1", "38")]
        [InlineData("machine_name=Vintage Box\nmachine_model=Macmini9,1\n", null, "39")]
        [InlineData(null, "MacBookAir10,1", "38")]
        [InlineData(null, null, "2")]
        public void ChassisTypeTriesMachineNameThenModelThenGivenModelId(string hardware, string modelId, string chassis)
        {
            if (hardware == null)
                FileUtil.SilentDelete(DevicePath("hardware")); // system_profiler fails
            else
                WriteDevice("hardware", hardware);

            var resolver = new ChassisTypeResolverService(new SystemProfilerService(new ProcessExecutor()));

            Assert.Equal(chassis, resolver.ResolveChassisType(modelId));
        }
    }
}
