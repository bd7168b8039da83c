/*
 * Samples memory use on the host as a percentage of physical RAM, for the whole system or for one
 * named process, and queues alerts from it. DoMonitor gets usage from top through
 * OSXTopRunnerAndParser and total RAM from sysctl. A failure counter that persists between runs
 * decides when a threshold alert fires. The same method auto-resolves an old alert once samples
 * fall back under the threshold. Initialize must run before Execute, because it supplies
 * MonitorData and the process-or-system mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlveNix.Cag.Core.Agent.ExtensionPoints.MonitorTypes;
using AlveNix.Cag.Core.Agent;
using NLog;
using AlveNix.Cag.Core.Util;

namespace MacAgent.Monitoring
{
    public class MemoryUsageMonitor : Monitor<ResourceMonitorData, ResourceMonitorAlert>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Net count of over-threshold samples: it goes up on a breach and down by one on a normal
        /// sample, never below zero, and is kept between runs.
        /// </summary>
        private int _failedCount;
        private bool forprocess;
        private string command = string.Empty;

        public MemoryUsageMonitor()
        {
        }

        /// <summary>
        /// A disposed monitor returns Manual, so no further scheduled sample is taken.
        /// </summary>
        public override MonitorSchedule Execute()
        {
            return Disposed ? MonitorSchedule.Manual : DoMonitor();
        }

        private MonitorSchedule DoMonitor()
        {
            float currentLoad = 0;
            var parser = new OSXTopRunnerAndParser();
            
            if (!forprocess)
                currentLoad = parser.GetSystemInfo().MemoryUsage / GetRamSize();
            else
                currentLoad = parser.GetProcessInfo(command).RamUsage / GetRamSize();
            currentLoad *= 100;

            if (MonitorData.RespondOnThresholdOnly)
            {
                if (currentLoad > MonitorData.ThreshHold)
                {
                    _failedCount++;
                }
                else if (_failedCount > 0)
                {
                    _failedCount -= 1;
                }
            }

            // In threshold mode an alert needs more than FailSampleCount net breaches; with
            // FailSampleCount 2, the third breach gives 3 > 2. Without threshold mode every run
            // queues a reading.
            if ((this.MonitorData.RespondOnThresholdOnly && _failedCount > this.MonitorData.FailSampleCount)
                || !this.MonitorData.RespondOnThresholdOnly)
            {
                var alert = new PerformanceResourceMonitorAlert(
                    this.MonitorData.InstanceID,
                    DateTime.UtcNow,
                    MonitorSchedule.Scheduled,
                    this.MonitorData.Severity,
                    MonitorData.Response != null ? MonitorData.Response.CreatesTicket : false,
                    MonitorData.Response != null ? MonitorData.Response.SendsEmails : false,
                    this.MonitorData.AutoResolveMinutes,
                    base.MonitorData.ThreshHold,
                    base.MonitorData.UsageType,
                    currentLoad);

                // add alert
                AlertsQueue.Clear();
                // Clearing first leaves only the newest alert in the queue.
                AlertsQueue.Add(alert);
            }

            if (_failedCount > MonitorData.FailSampleCount)
            {
                // Restarting at 1 makes a continued breach build up again before the next alert;
                // with FailSampleCount 0 it restarts at 0, and one breach (1 > 0) alerts again.
                _failedCount = MonitorData.FailSampleCount == 0 ? 0 : 1;
            }
            // Auto-resolve needs exactly one queued alert, a counter back at zero and an alert
            // older than AutoResolveMinutes, measured from TimeTaken.
            if (AlertCount == 1 && _failedCount == 0)
            {
                var alert = (ResourceMonitorAlert)AlertsQueue.First();
                if (alert.AlertStatus != AlertStatus.Resolved && MonitorData.AutoResolveMinutes > 0)
                {
                    var sinceMinutes = (DateTime.UtcNow - alert.TimeTaken).TotalMinutes;
                    if (sinceMinutes > MonitorData.AutoResolveMinutes)
                    {
                        alert.AlertStatus = AlertStatus.Resolved;
                        _failedCount = 0;
                        Logger.Info("{0}", alert);
                    }
                }
            }

            return MonitorSchedule.Scheduled;
        }

        public override void Initialize(System.Collections.IDictionary settings)
        {
            base.MonitorData = (ResourceMonitorData)settings["MonitorData"];
            // Process data switches sampling to the named process's RAM usage instead of
            // system-wide usage.
            if (this.MonitorData is ProcessResourceMonitorData)
            {
                this.forprocess = true;
                this.command = ((ProcessResourceMonitorData)this.MonitorData).ProcessName;
            }
        }

        public override bool CanSuspend
        {
            get { return true; }
        }

        protected override void Dispose(bool disposing)
        {
            // nothing to do
        }

        /// <summary>
        /// Runs sysctl on every call, so every sample launches it again. Any failure, including
        /// unparsable output, leaves as an ApplicationException out of DoMonitor.
        /// </summary>
        private float GetRamSize()
        {
            try
            {
                var info = new AlveNix.Cag.Core.Util.ProcessInfo("/usr/sbin/sysctl", "-n hw.memsize");

                var result = new AlveNix.Cag.Core.Util.ProcessExecutor().Execute(info);

                return Convert.ToSingle(result.StandardOutput.Trim());
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Could not get RAM size on this computer", ex);
            }
        }

    }
}
