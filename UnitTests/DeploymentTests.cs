using System;
using System.Diagnostics;
using System.IO;
using AlveNix.Cag.Core.Agent.Deployment;
using AlveNix.Cag.Core.Agent.Deployment.Workflow;
using MacAgent.Deployment;
using Mono.Unix;
using Xunit;

namespace UnitTests
{
    /// <summary>
    /// Deploys the agent over SSH to the test server that stubs/ssh/sshd.sh starts on 127.0.0.1, with its users.
    /// </summary>
    public class DeploymentTests : DeviceTest
    {
        /// <summary>
        /// These accounts exist on the local SSH test server. The Mac user is deployed to, and the
        /// Linux user is refused with a DeployException.
        /// </summary>
        private const string MacUser = "cagmac";
        private const string MacPassword = "cagmac-pw";
        private const string LinuxUser = "caglinux";
        private const string LinuxPassword = "caglinux-pw";

        /// <summary>
        /// Serves AgentSetup.zip (AgentSetup/CAG.pkg) under a file:// URL and deploys it as the host does.
        /// </summary>
        private static DeploymentWorkflow Deploy(string user, string password, bool withPackage = true)
        {
            // A new GUID folder per call keeps runs apart. The finally removes it whether the
            // workflow finishes or throws.
            var server = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                var factory = new MacAgentDeployComponentsFactory();
                var repository = factory.CreateAgentRepository();
                Directory.CreateDirectory(Path.Combine(server, "AgentSetup"));
                // Without a package, README keeps the zip non-empty while the installer step has
                // no CAG.pkg to run.
                File.WriteAllText(Path.Combine(server, "AgentSetup", withPackage ? "CAG.pkg" : "README"), "agent package");
                var zip = Path.Combine(server, repository.InstallerUrlSuffix);
                Directory.CreateDirectory(Path.GetDirectoryName(zip));
                // zip runs inside server so its entries start with AgentSetup/. It is written
                // beside the folder and then moved to the repository's installer path.
                using (var process = Process.Start(new ProcessStartInfo("zip", "-qr AgentSetup.zip AgentSetup") { WorkingDirectory = server, UseShellExecute = false }))
                    process.WaitForExit();
                File.Move(Path.Combine(server, "AgentSetup.zip"), zip);

                var file = repository.Download(new Uri(server).AbsoluteUri, Path.Combine(server, "download"));
                var context = factory.CreateContext();
                context.Host = "127.0.0.1";
                context.Credentials = new DeploymentCredentials { Username = user, Password = password };
                context.Executable = new DeploymentExecutable { Filename = file };
                var workflow = factory.CreateWorkflow(context);
                // Start must finish the deployment before it returns, because the finally deletes
                // the served folder right after.
                workflow.Initialize();
                workflow.Start();
                return workflow;
            }
            finally
            {
                Directory.Delete(server, true);
            }
        }

        [Fact]
        public void DeploysAgentToMac()
        {
            var installLog = Path.Combine(new UnixUserInfo(MacUser).HomeDirectory, "install.log");
            File.Delete(installLog);

            var workflow = Deploy(MacUser, MacPassword);

            // the installer stand-in recorded "<remote folder>/AgentSetup/CAG.pkg LocalSystem"
            var installed = File.ReadAllText(installLog).Trim().Split(' ');
            // Only the file name is compared, because the remote folder name differs on each run.
            Assert.Equal(new[] { "CAG.pkg", "LocalSystem" }, new[] { Path.GetFileName(installed[0]), installed[1] });
            Assert.Contains("Agent installed successfully", workflow.Log);
            // The package's grandparent is the remote temporary folder, which must be removed
            // after a successful install.
            Assert.False(Directory.Exists(Path.GetDirectoryName(Path.GetDirectoryName(installed[0]))));
        }

        [Theory]
        [InlineData(MacUser, "wrong-pw", typeof(DeployAccessDeniedException))]
        [InlineData(LinuxUser, LinuxPassword, typeof(DeployException))]
        public void RefusesDeployment(string user, string password, Type expected)
        {
            var e = Assert.ThrowsAny<Exception>(() => Deploy(user, password));

            // IsType demands the exact exception type, not a derived one.
            Assert.IsType(expected, e);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FailedDeploymentThrowsAndRemovesTheTemporaryFolder(bool readOnlyHome)
        {
            // a read-only home refuses the upload; without CAG.pkg the installer fails
            var home = new UnixUserInfo(MacUser).HomeDirectory;
            if (readOnlyHome)
                Process.Start("chmod", "a-w " + home).WaitForExit();
            try
            {
                // readOnlyHome doubles as withPackage: the read-only case keeps the package so
                // only the upload fails, and the other case drops it so the installer fails.
                Assert.IsType<DeployException>(Assert.ThrowsAny<Exception>(() => Deploy(MacUser, MacPassword, readOnlyHome)));
            }
            finally
            {
                // Write access is given back to the owner only (u+w).
                Process.Start("chmod", "u+w " + home).WaitForExit();
            }

            // A GUID-named folder left in the home would be a remote temporary folder that was not
            // cleaned up.
            Assert.DoesNotContain(Directory.GetDirectories(home), d => Guid.TryParse(Path.GetFileName(d), out _));
        }
    }
}
