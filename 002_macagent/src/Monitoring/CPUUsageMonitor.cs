/*
 * Samples CPU usage through OSXTopRunnerAndParser on each Execute call, either system-wide or for
 * one process named in the settings, and turns the samples into a performance alert. Initialize
 * must run first, because it stores MonitorData and picks between system and process mode. In
 * threshold mode a counter of recent over-threshold samples decides when to alert; otherwise every
 * sample produces an alert. The alert queue holds at most the newest alert, which is marked
 * resolved once it is old enough and the counter has dropped to zero.
 */
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mono.Unix;
using NLog;

namespace MacAgent.Monitoring
{
    public class CPUUsageMonitor : Monitor<ResourceMonitorData, ResourceMonitorAlert>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Running count of over-threshold samples; rises on a high sample and falls, never below
        /// zero, on a low one.
        /// </summary>
        private int _failedCount;
        /// <summary>
        /// Set by Initialize when the settings carry process data; false means system-wide
        /// sampling.
        /// </summary>
        private bool forprocess;
        private string command = string.Empty;

        public CPUUsageMonitor()
        {
        }

        public override MonitorSchedule Execute()
        {
            // After disposal no sample is taken and the schedule reports suspension.
            if (!Disposed)
                return DoMonitor();
            else
                return MonitorSchedule.WillSuspend;
        }

        private MonitorSchedule DoMonitor()
        {
            float result;
            OSXTopRunnerAndParser topRunnerAndParser = new OSXTopRunnerAndParser();

            if (!forprocess)
                result = topRunnerAndParser.GetSystemInfo().CpuUsage;
            else {
                 result = topRunnerAndParser.GetProcessInfo(command).CpuUsage;
            }

            //threshold
            if (MonitorData.RespondOnThresholdOnly)
            {
                // Strictly greater: a sample equal to the threshold counts as normal.
                if (result > MonitorData.ThreshHold)
                    _failedCount++;
                else if (_failedCount > 0)
                    _failedCount--;
            }

            //alert
            if ((MonitorData.RespondOnThresholdOnly && _failedCount > MonitorData.FailSampleCount) || !MonitorData.RespondOnThresholdOnly)
            {
                var alert = new PerformanceResourceMonitorAlert(MonitorData.InstanceID, DateTime.UtcNow, MonitorSchedule.WillBeResumed,
                                                                MonitorData.Severity, MonitorData.Response != null && MonitorData.Response.CreatesTicket,
                                                                MonitorData.Response != null && MonitorData.Response.SendsEmails, MonitorData.AutoResolveMinutes,
                                                                MonitorData.ThreshHold, MonitorData.UsageType, result);
                // Clearing first keeps only the newest alert in the queue.
                AlertsQueue.Clear();
                AlertsQueue.Add(alert);
            }

            //reset
            if (_failedCount > MonitorData.FailSampleCount)
                _failedCount = MonitorData.FailSampleCount == 0 ? 0 : 1;

            // Auto-resolution only applies when the counter is back at zero, i.e. usage has
            // settled below the threshold.
            if (AlertCount == 1 && _failedCount == 0)
            {
                var currentAlert = (ResourceMonitorAlert)AlertsQueue.First();
                if (currentAlert.AlertStatus != AlertStatus.Resolved)
                {
                    // A value of 0 or less turns auto-resolution off.
                    if (MonitorData.AutoResolveMinutes > 0)
                    {
                        if ((DateTime.UtcNow - currentAlert.TimeTaken).TotalMinutes > MonitorData.AutoResolveMinutes)
                        {
                            //log resolved alerts
                            currentAlert.AlertStatus = AlertStatus.Resolved;
                            _failedCount = 0;
                            Logger.Info("{0}", currentAlert);
                        }
                    }
                }
            }

            return MonitorSchedule.WillBeResumed;
        }

        public override void Initialize(IDictionary settings)
        {
            //Parse the Monitordata
            //if type of monitor data is processResource monitor data 
            //cast [(ProccessResourceMonitorData)mData] save the proccessName
            var mData = (ResourceMonitorData)settings["MonitorData"];
            // ProcessResourceMonitorData is a ResourceMonitorData, so the cast above accepts both
            // kinds.
            MonitorData = mData;
            if (mData is ProcessResourceMonitorData)
            {
                this.forprocess = true;
                this.command = ((ProcessResourceMonitorData)mData).ProcessName;
            }
           
        }

        public override bool CanSuspend
        {
            get { return true; }
        }

        protected override void Dispose(bool disposing)
        {
        }

    }
}
