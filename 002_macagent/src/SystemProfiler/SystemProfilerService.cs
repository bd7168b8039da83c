/*
 * Runs the macOS system_profiler tool with XML output for one data type and parses the result into
 * a plist element tree. It returns null instead of throwing when the run fails or the output can't
 * be parsed, so callers must check for null.
 */
using AlveNix.Cag.Core.Util;
using MacAgent.Plist;
using System;
using System.Linq;
using NLog;

namespace MacAgent.SystemProfiler
{
    public class SystemProfilerService : ISystemProfilerService
    {
        private const string SystemProfilerPath = "/usr/sbin/system_profiler";

        /// <summary>
        /// The executor is injected, so the process launch can be replaced.
        /// </summary>
        private readonly IProcessExecutor _process;

        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        public SystemProfilerService(IProcessExecutor process)
        {
            _process = process;
        }

        /// <summary>
        /// Runs system_profiler with specified data type and returns the parsed plist, or null on failure
        /// </summary>
        public PlistPlistElement RunAndParse(string dataType)
        {
            try
            {
                // The arguments become "-xml <dataType>", for example "-xml SPHardwareDataType".
                var info = new ProcessInfo(SystemProfilerPath, string.Join(" ", new[] { "-xml", dataType }));
                var result = _process.Execute(info);

                if (!result.Failed)
                {
                    // The output is trimmed so surrounding whitespace does not reach the plist
                    // parser.
                    var root = PlistReader.ReadPlist(result.StandardOutput.Trim());

                    _log.Info("'{process} -xml {dataType}' executed successfully", SystemProfilerPath,
                                                                                   dataType);

                    return root;
                }

                _log.Warn("'{process} -xml {dataType}' failed with exit code {exitCode}", SystemProfilerPath,
                                                                                          dataType,
                                                                                          result.ExitCode);

                // A failed run is logged with its exit code and gives null instead of partial
                // output.
                return null;
            }
            catch (Exception ex)
            {
                // Launch and parse exceptions are both logged and turned into null.
                _log.Error(ex, "Failed to run '{process} -xml {dataType}'", SystemProfilerPath, dataType);
                return null;
            }
        }
    }
}
