using System.Diagnostics;
using System.IO;
using System.Linq;
using AlveNix.Cag.Core.Agent;
using MacAgent;
using Mono.Unix;
using Xunit;

namespace UnitTests
{
    public class HostJobsTests
    {
        [Fact]
        public void CustomFieldsMonitorHandsOverTheAudit()
        {
            Assert.IsType<Audit>(new MacAgent.Monitoring.CustomFieldsMonitor().AuditInstance);
        }

        [Fact]
        public void FileOwnerAndExecutePermission()
        {
            // GetTempFileName creates an empty file owned by the current user, without the execute
            // bit the first check expects.
            var path = Path.GetTempFileName();
            try
            {
                var owner = new MacFileSystemInfoHelper().GetFileOwner(path);
                // Item1 is the user ID and Item2 the user name.
                Assert.Equal(UnixEnvironment.RealUserId, owner.Item1);
                Assert.Equal(UnixEnvironment.UserName, owner.Item2);

                Assert.False(new UnixFileInfo(path).FileAccessPermissions.HasFlag(FileAccessPermissions.UserExecute));
                new ExecuteFilePermission().Execute(path);
                Assert.True(new UnixFileInfo(path).FileAccessPermissions.HasFlag(FileAccessPermissions.UserExecute));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ListsProcessesAndKillsChildren()
        {
            Assert.Contains(new ProcessSupport().GetAllProcesses(), p => p.Id == Process.GetCurrentProcess().Id);

            // The shell prints the background sleep's PID and then waits, so it exits only after
            // that child is gone.
            var parent = Process.Start(new ProcessStartInfo("/bin/sh", "-c 'sleep 60 & echo $!; wait'") { UseShellExecute = false, RedirectStandardOutput = true });
            var child = int.Parse(parent.StandardOutput.ReadLine());

            new ProcessSupport().KillChildren(parent.Id);

            // The parent exiting within 5 s shows its child was killed.
            Assert.True(parent.WaitForExit(5000));
            Assert.DoesNotContain(Process.GetProcesses(), p => p.Id == child);
        }

        [Fact]
        public void AgentProcessStartsAndStopsWithVncSetup()
        {
            var vnc = new ARDVncSetup();
            var cagProcess = new CagProcess(vnc);

            // The calls come in the order the host makes them; afterwards the VNC driver must
            // exist and be active.
            cagProcess.Starting();
            cagProcess.UserChanged("admin");
            cagProcess.Stopping();
            cagProcess.StopService();

            vnc.GetVncDriverStatus(out var exists, out var active);
            Assert.True(exists && active);
        }
    }
}
