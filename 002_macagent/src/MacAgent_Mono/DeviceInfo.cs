/*
 * Reports fixed device facts for a Mac: it is not a server OS, no USB mass storage is detected,
 * and no KB is installed. The only live value is the time since boot, read from sysctl's
 * kern.boottime.
 */
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;
using System;

namespace MacAgent_Mono
{
    public class DeviceInfo : IDeviceInfo
    {
        public bool IsServerOS { get { return false; } }

        /// <summary>
        /// /usr/sbin/sysctl -n kern.boottime
        /// </summary>
        private const string sysctlpath = "/usr/sbin/sysctl";
        private const string boottimeargs = "-n kern.boottime";

        public TimeSpan LastReboot
        {
            get
            {
                var pinfo = new ProcessInfo(sysctlpath, boottimeargs);
                var exec = new ProcessExecutor();
                var result = exec.Execute(pinfo);
                // If sysctl fails, a zero TimeSpan is returned instead of throwing.
                if (result.Failed)
                    return TimeSpan.Zero;
                //parse boot time
                var stdout = result.StandardOutput;
                /* Output sample
                 * 
                 * { sec = 1253819832, usec = 775859 } Thu Sep 24 15:23:52 2009
                 * 
                 */
                int startindex = stdout.IndexOf("sec = ") + 6;
                // The text between "sec = " and ", usec = " is the boot time in whole seconds
                // since the Unix epoch, and the microseconds are dropped. For the sample output
                // this is 1253819832.
                int endindex = stdout.IndexOf(", usec = ");
                int bootTime = Int32.Parse(stdout.Substring(startindex, endindex - startindex));
                var start = new DateTime(1970, 1, 1, 0, 0, 0);
                // Seconds since the epoch now, minus the boot second, gives the time elapsed since
                // boot rather than the boot date itself.
                return (DateTime.UtcNow - start).Subtract(new TimeSpan(0, 0, 0, bootTime));
            }
        }

        public bool USBMassStoragePluggedIn()
        {
            return false;
        }

        public bool KBInstalled(string kb)
        {
            return false;
        }
    }
}
