// Stand-in for the AlveNix CAG agent core: resource monitor settings and alerts.
using System;
using AlveNix.Cag.Core.Agent.ExtensionPoints.MonitorTypes;

namespace AlveNix.Cag.Core.Agent.ExtensionPoints.MonitorTypes
{
    public class MonitorResponse
    {
        public bool CreatesTicket { get; set; }
        public bool SendsEmails { get; set; }
    }

    public abstract class MonitorData
    {
        public int InstanceID { get; set; }
        public int Severity { get; set; }
        public int AutoResolveMinutes { get; set; }
        public MonitorResponse Response { get; set; }
    }
}

namespace AlveNix.Cag.Core.Agent
{
    public enum ResourceUsageType
    {
        CPU,
        Memory
    }

    public enum DiskSearchCondition
    {
        Specific,
        All,
        NonSpecific
    }

    public enum DiskMeasurementType
    {
        PercentageFreeDiskSpace,
        FreeMegabytes,
        DiskQueue
    }

    public abstract class ResourceMonitorData : MonitorData
    {
        public ResourceUsageType UsageType { get; set; }
        public bool RespondOnThresholdOnly { get; set; }
        public int ThreshHold { get; set; }
        public int FailSampleCount { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1} threshold {2}", GetType().Name, UsageType, ThreshHold);
        }
    }

    public class PerformanceResourceMonitorData : ResourceMonitorData
    {
    }

    public class ProcessResourceMonitorData : ResourceMonitorData
    {
        public string ProcessName { get; set; }
    }

    public class DiskPerformanceResourceMonitorData : ResourceMonitorData
    {
        public string[] Disks { get; set; }
        public DiskSearchCondition SearchCondition { get; set; }
        public DiskMeasurementType MeasureType { get; set; }
    }

    public abstract class ResourceMonitorAlert : MonitorAlert
    {
        protected ResourceMonitorAlert(int instanceId, DateTime timeTaken, MonitorSchedule schedule, int severity,
            bool createsTicket, bool sendsEmails, int autoResolveMinutes, int threshold, float sample)
            : base(timeTaken)
        {
            InstanceID = instanceId;
            Schedule = schedule;
            Severity = severity;
            CreatesTicket = createsTicket;
            SendsEmails = sendsEmails;
            AutoResolveMinutes = autoResolveMinutes;
            ThreshHold = threshold;
            Sample = sample;
        }

        public int InstanceID { get; private set; }
        public MonitorSchedule Schedule { get; private set; }
        public int Severity { get; private set; }
        public bool CreatesTicket { get; private set; }
        public bool SendsEmails { get; private set; }
        public int AutoResolveMinutes { get; private set; }
        public int ThreshHold { get; private set; }
        public float Sample { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1} sample {2} threshold {3}", GetType().Name, AlertStatus, Sample, ThreshHold);
        }
    }

    public class PerformanceResourceMonitorAlert : ResourceMonitorAlert
    {
        public PerformanceResourceMonitorAlert(int instanceId, DateTime timeTaken, MonitorSchedule schedule, int severity,
            bool createsTicket, bool sendsEmails, int autoResolveMinutes, int threshold, ResourceUsageType usageType, float sample)
            : base(instanceId, timeTaken, schedule, severity, createsTicket, sendsEmails, autoResolveMinutes, threshold, sample)
        {
            UsageType = usageType;
        }

        public ResourceUsageType UsageType { get; private set; }
    }

    public class DiskPerformanceResourceMonitorAlert : ResourceMonitorAlert
    {
        public DiskPerformanceResourceMonitorAlert(int instanceId, DateTime timeTaken, MonitorSchedule schedule, int threshold, int severity,
            bool createsTicket, bool sendsEmails, int autoResolveMinutes, string instanceName,
            DiskSearchCondition searchCondition, DiskMeasurementType measureType, float sample)
            : base(instanceId, timeTaken, schedule, severity, createsTicket, sendsEmails, autoResolveMinutes, threshold, sample)
        {
            InstanceName = instanceName;
            SearchCondition = searchCondition;
            MeasureType = measureType;
        }

        public string InstanceName { get; private set; }
        public DiskSearchCondition SearchCondition { get; private set; }
        public DiskMeasurementType MeasureType { get; private set; }
    }
}
