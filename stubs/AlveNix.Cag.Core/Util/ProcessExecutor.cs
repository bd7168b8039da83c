// Stand-in for the AlveNix CAG agent core: runs a process and captures what it prints.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace AlveNix.Cag.Core.Util
{
    public class ProcessInfo
    {
        public ProcessInfo(string fileName, string arguments = null)
        {
            FileName = fileName;
            Arguments = arguments ?? string.Empty;
            TimeOut = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;
        }

        public string FileName { get; private set; }
        public string Arguments { get; private set; }
        public string WorkingDirectory { get; set; }
        public int TimeOut { get; set; }
    }

    public class ProcessResult
    {
        public bool Failed { get; set; }
        public int ExitCode { get; set; }
        public string StandardOutput { get; set; }
        public string StandardError { get; set; }
    }

    public interface IProcessExecutor
    {
        ProcessResult Execute(ProcessInfo info);
    }

    public class ProcessExecutor : IProcessExecutor
    {
        /// <summary>
        /// Where CAG_ROOT is set and CAG_ROOT + the absolute file name exists, that file runs instead.
        /// </summary>
        public static string MapPath(string fileName)
        {
            var root = System.Environment.GetEnvironmentVariable("CAG_ROOT");
            if (string.IsNullOrEmpty(root) || !Path.IsPathRooted(fileName))
                return fileName;
            var mapped = Path.GetFullPath(root) + fileName;
            return File.Exists(mapped) ? mapped : fileName;
        }

        public ProcessResult Execute(ProcessInfo info)
        {
            var startInfo = new ProcessStartInfo(MapPath(info.FileName), info.Arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = info.WorkingDirectory ?? string.Empty
            };
            var output = new StringBuilder();
            var error = new StringBuilder();
            try
            {
                using (var process = new Process { StartInfo = startInfo })
                {
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                    process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (error) error.AppendLine(e.Data); };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    if (!process.WaitForExit(info.TimeOut))
                    {
                        process.Kill();
                        return new ProcessResult { Failed = true, ExitCode = -1, StandardOutput = output.ToString(), StandardError = "Timed out" };
                    }
                    process.WaitForExit();
                    return new ProcessResult
                    {
                        Failed = process.ExitCode != 0,
                        ExitCode = process.ExitCode,
                        StandardOutput = output.ToString(),
                        StandardError = error.ToString()
                    };
                }
            }
            catch (Exception e)
            {
                return new ProcessResult { Failed = true, ExitCode = -1, StandardOutput = string.Empty, StandardError = e.Message };
            }
        }
    }
}
