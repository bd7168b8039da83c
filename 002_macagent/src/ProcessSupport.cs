using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using NLog;

namespace MacAgent
{
    /// <summary>
    /// The process extension for mac
    /// </summary>
    public class ProcessSupport : IProcess
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets the credential support
        /// </summary>
        /// <returns>The process</returns>
        public Process GetCredentialSupport()
        {
            // A new, unstarted Process with default StartInfo.
            return new Process();
        }

        /// <summary>
        /// kills the child processes that are being ran in the same tread 
        /// </summary>
        /// <param name="processId"> the id of the parent process</param>
        public void KillChildren(int processId)
        {
            // pkill -P signals only processes whose parent is processId, so grandchildren are not
            // matched; pkill sends SIGTERM by default. Its exit code is not checked, so finding no
            // children is not reported.
            try
            {
                Process p = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = "pkill",
                        Arguments = string.Format("-P {0}", processId),
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                p.Start();
                p.WaitForExit();
                p.Dispose();

                return;
            }
            catch (Exception e)
            {
                // A failure to start pkill is logged as a warning and never reaches the caller.
                Logger.Warn(e, "Unable to kill child processes.");
            }
        }

        /// <summary>
        /// This gets all The processes running on the machine
        /// </summary>        
        public IEnumerable<ProcessInfoData> GetAllProcesses()
        {
            var processList = new List<ProcessInfoData>();
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // MainModule throws for processes this agent cannot inspect or that have
                    // exited. Those are left out of the list and logged only at debug level.
                    processList.Add(new ProcessInfoData(p.Id, p.ProcessName, p.MainModule.FileName));
                }
                catch (Exception ex)
                {
                    Logger.Debug(CultureInfo.InvariantCulture, "GetAllProcesses failed. Exception: {0}", ex);
                }
            }
            return processList;
        }

        /// <summary>
        /// This would return the parent ID of a child process
        /// </summary>
        /// <param name="processId">The child process ID</param>
        /// <returns>The parent process ID of a child process</returns>
        public uint GetParentProcessId(int processId)
        {
            return 0;
        }

        /// <summary>
        /// Gets the owner of the processs
        /// </summary>
        /// <param name="process">The process to get ownership for</param>
        /// <returns>The owner of the process</returns>
        public string GetOwner(Process process)
        {
            return string.Empty;
        }
    }
}
