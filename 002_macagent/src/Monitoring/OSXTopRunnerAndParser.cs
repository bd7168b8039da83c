/*
 * Runs top for two samples and splits its text output into header lines and process-table lines,
 * which the public query methods then read. Each public method calls Work first, so every query
 * launches top again and overwrites the shared headers and processes fields. System-wide figures
 * are parsed from the header block. Per-process figures are parsed row by row against the table's
 * column-header line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NLog;
using AlveNix.Cag.Core.Util;

namespace MacAgent.Monitoring
{
    public class OSXTopRunnerAndParser
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const string toppath = "/usr/bin/top";
        private const string topparams = "-l 2"; // two samples are read; the second one is used
        /// <summary>
        /// These fields hold the last Work result only; they are empty until a public method runs.
        /// </summary>
        private List<string> headers;
        private List<string> processes;

        public OSXTopRunnerAndParser()
        {
        }

        /// <summary>
        /// A nonzero or failed top run throws before any parsing. The output is read as header
        /// block, process block, header block, process block, in that order.
        /// </summary>
        private void Work()
        {
            var info = new AlveNix.Cag.Core.Util.ProcessInfo(toppath, topparams);
            var result = new AlveNix.Cag.Core.Util.ProcessExecutor().Execute(info);
            if (result.Failed)
                throw new ApplicationException("Failed running top");

            var sr = new StringReader(result.StandardOutput);

            headers = ReadHeaders(sr);
            processes = ReadProcesses(sr);
            // The second pass overwrites the first, so only the second sample's data survives.
            headers = ReadHeaders(sr);
            processes = ReadProcesses(sr);
        }

        private List<string> ReadHeaders(TextReader tr)
        {
            var l = new List<string>();
            var s = tr.ReadLine();
            while (!string.IsNullOrEmpty(s))
            {
                l.Add(s);
                s = tr.ReadLine();
            }
            return l;
        }

        /// <summary>
        /// A blank line or a line starting with "Processes" ends the table, because that line
        /// begins the next sample's header.
        /// </summary>
        private List<string> ReadProcesses(TextReader tr)
        {
            var l = new List<string>();
            var s = tr.ReadLine();
            while (!string.IsNullOrEmpty(s) && !s.StartsWith("Processes")) // when the top version changes this can start breaking
            {
                l.Add(s);
                s = tr.ReadLine();
            }
            return l;
        }

        public TopHeadersInfo GetSystemInfo()
        {
            Work();
            return TopHeadersInfo.ParseFromText(this.headers);
        }

        public TopProcessInfo GetProcessInfo(string command)
        {
            Work();
            // The first table line names the columns, and each row is parsed against it.
            var headerLine = this.processes[0]; this.processes.RemoveAt(0); // remove the column header line
            foreach (var line in this.processes)
            {
                var info = TopProcessInfo.ParseFromString(headerLine, line);
                // Only an exact, case-sensitive match on Command counts; with no match,
                // NoSuchProcess is returned.
                if (info.Command == command)
                {
                    return info;
                }
            }
            return TopProcessInfo.NoSuchProcess;
        }

        public bool IsProcessRunning(string namepart)
        {
            Work();
            // A case-insensitive substring match over the whole raw row, so text in any column can
            // match.
            return this.processes.Find(name => name.ToLower().Contains(namepart.ToLower())) != null;
        }
    }
}
