/*
 * A monitor that runs who and queues an alert naming the user logged in on the console. When
 * sampled it queues at most one alert per run, then asks to be sampled again unless disposed.
 */
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;
using System;
using System.IO;

namespace MacAgent_Mono
{
    class LastLoggedInUserMonitor : Monitor
    {
        private bool _disposed;
        private string whopath = "/usr/bin/who";

        public override MonitorSchedule Execute()
        {
            var pinfo = new ProcessInfo(whopath);//who output format [username][tty][time]
            var exec = new ProcessExecutor();
            var result = exec.Execute(pinfo);
            if (!result.Failed)
            {
                var sri = new StringReader(result.StandardOutput);
                string line = sri.ReadLine();
                // Reading stops at the end of the output or at the first empty line.
                while (!string.IsNullOrEmpty(line))
                {
                    // Runs of spaces or tabs count as one separator, so split[0] is the user name
                    // and split[1] the terminal.
                    var split = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only the first line whose terminal is "console" produces an alert. The break
                    // stops later console lines from adding more.
                    if (split[1] == "console")
                    {
                        var alert = new LastLoggedInUserAlert(DateTime.Now, split[0]);
                        AlertsQueue.Add(alert);
                        break;
                    }
                    line = sri.ReadLine();
                }
            }

            // Returns Sampler to be run again, or Inactive once _disposed is set.
            return !_disposed ? MonitorSchedule.Sampler : MonitorSchedule.Inactive;
        }

        public override bool CanSuspend
        {
            get { return false; }
        }

        public override string ToString()
        {
            return "LastLoggedInUserMonitor";
        }
    }
}
