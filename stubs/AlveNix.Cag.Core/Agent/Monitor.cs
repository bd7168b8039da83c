// Stand-in for the AlveNix CAG agent core: the monitor base classes the host schedules.
using System;
using System.Collections;
using System.Collections.Generic;

namespace AlveNix.Cag.Core.Agent
{
    public enum MonitorSchedule
    {
        Enable,
        Disable,
        Scheduled,
        Manual,
        Sampler,
        Inactive,
        WillSuspend,
        WillBeResumed
    }

    public enum AlertStatus
    {
        Active,
        Resolved
    }

    public abstract class Monitor : IDisposable
    {
        private List<MonitorAlert> _alertsQueue = new List<MonitorAlert>();

        public virtual List<MonitorAlert> AlertsQueue
        {
            get { return _alertsQueue; }
            set { _alertsQueue = value; }
        }

        public int AlertCount
        {
            get { return AlertsQueue.Count; }
        }

        public bool Disposed { get; private set; }

        public abstract bool CanSuspend { get; }

        public abstract MonitorSchedule Execute();

        public virtual void Initialize(IDictionary settings)
        {
        }

        public virtual void ClearCounters()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            Disposed = true;
        }
    }

    public abstract class Monitor<TData, TAlert> : Monitor
        where TAlert : MonitorAlert
    {
        public TData MonitorData { get; set; }
    }

    public class MonitorAlert
    {
        public MonitorAlert(DateTime timeTaken)
        {
            TimeTaken = timeTaken;
        }

        public DateTime TimeTaken { get; private set; }
        public AlertStatus AlertStatus { get; set; }
    }

    public class LastLoggedInUserAlert : MonitorAlert
    {
        public LastLoggedInUserAlert(DateTime timeTaken, string userName)
            : base(timeTaken)
        {
            UserName = userName;
        }

        public string UserName { get; private set; }

        public override string ToString()
        {
            return string.Format("Last logged-in user {0} at {1}", UserName, TimeTaken);
        }
    }

    public abstract class CustomFieldsMonitor
    {
        public abstract ExtensionPoints.IAudit AuditInstance { get; }
    }

    public class Audit : ExtensionPoints.IAudit
    {
    }
}
