/*
 * Installs the Mac agent on a remote host over SSH by authenticating, checking that the host
 * reports Darwin, uploading the installer archive, a helper script and a password file into a new
 * remote directory, and running the script. All of this happens in one pass inside InternalStart.
 * One SSH client runs commands and one SFTP client moves files, and both are built from whichever
 * connection info worked. Password login is tried first and keyboard-interactive login second, and
 * only a failure of the second ends the deployment. The remote directory is removed and both
 * clients are closed in a finally block, whatever the outcome.
 */
using System.IO;
using System.Text;
using NLog;
using Renci.SshNet;
using Renci.SshNet.Common;
using AlveNix.Cag.Core.Agent.Deployment;
using AlveNix.Cag.Core.Agent.Deployment.Workflow;

namespace MacAgent.Deployment
{
    public class MacSSHDeploymentWorkflow : DeploymentWorkflow
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Internal, so only code in this assembly, such as the components factory, can create a
        /// workflow. The context supplies the host, the credentials and the local installer file
        /// that InternalStart uses.
        /// </summary>
        internal MacSSHDeploymentWorkflow(DeploymentContext context)
            : base(context)
        {
        }

        /// <summary>
        /// The returned file deployer does no work, because the transfer happens over SFTP inside
        /// InternalStart.
        /// </summary>
        protected override IFileDeploy MakeFileDeploy()
        {
            return new MacSSHFileDeploy();
        }

        protected override void InternalInitialize()
        {
            Logger.Info("Initializing MacSSHDeploymentWorkflow");
        }

        /// <summary>
        /// Quotes a value for use as a single-quoted shell argument
        /// </summary>
        private static string EscapeSingleQuoted(string value)
        {
            // Each single quote becomes quote, backslash, quote, quote, which closes the quoted
            // run, emits a literal quote and reopens the run. For example, it's becomes it'\''s,
            // which the shell reads back as it's inside '...'. A null value is treated as empty.
            return (value ?? string.Empty).Replace("'", "'\\''");
        }

        protected override void InternalStart()
        {
            Logger.Info("Starting deployment on {0}", Context.Host);
            PlatformLog("Starting deployment on {0}", Context.Host);

            Logger.Info("Checking credentials and finding out Operating system");
            PlatformLog("Checking credentials and finding out Operating system");

            // connect via password
            var pwdConnectionInfo = new PasswordConnectionInfo(Context.Host, Context.Credentials.Username,
                                                               Context.Credentials.Password);
            // try connect via "keyboard interactive"
            var kiConnectionInfo = new KeyboardInteractiveConnectionInfo(Context.Host, Context.Credentials.Username);
            // Keyboard-interactive login answers every server prompt with the same password,
            // whatever the prompt asks for.
            kiConnectionInfo.AuthenticationPrompt += (sender, e) =>
            {
                foreach (var p in e.Prompts)
                    p.Response = Context.Credentials.Password;
            };

            // Both clients start as null. After the first attempt, a null sshClient means it
            // failed, and only then does the keyboard-interactive attempt run.
            SshClient sshClient = null;
            SftpClient sftpClient = null;

            // try via password
            try
            {
                // The SSH and SFTP clients open separate connections with the same info. If the
                // SFTP connect fails after SSH succeeded, a catch below disposes the SSH client
                // and the code falls back to the second method.
                sshClient = new SshClient(pwdConnectionInfo);
                sshClient.Connect();
                sftpClient = new SftpClient(pwdConnectionInfo);
                sftpClient.Connect();

                Logger.Info("Successful authentication");
                PlatformLog("Successful authentication");
            }
            catch (SshAuthenticationException)
            {
                // An authentication rejection and any other connection error are handled alike:
                // the SSH client is dropped and set to null so that the keyboard-interactive
                // attempt below runs.
                Logger.Warn("Password authentication failed. Will try with \"keyboard interactive\" authentication");
                PlatformLog(
                    "Password authentication failed. Will try with \"keyboard interactive\" authentication");

                sshClient?.Dispose();
                sshClient = null;
                sftpClient = null;
            }
            catch (System.Exception)
            {
                Logger.Warn(
                    "Could not connect using password authentication. Will try with \"keyboard interactive\" authentication");
                PlatformLog(
                    "Could not connect using password authentication. Will try with \"keyboard interactive\" authentication");

                sshClient?.Dispose();
                sshClient = null;
                sftpClient = null;
            }

            // try via keyboard interactive
            if (sshClient == null)
                try
                {
                    // This is the second and last attempt. Any failure here is rethrown as
                    // DeployAccessDeniedException, with the cause as inner exception.
                    sshClient = new SshClient(kiConnectionInfo);
                    sshClient.Connect();
                    sftpClient = new SftpClient(kiConnectionInfo);
                    sftpClient.Connect();

                    Logger.Info("Keyboard interactive authentication - successfully.");
                    PlatformLog("Keyboard interactive authentication - successfully.");
                }
                catch (SshAuthenticationException e)
                {
                    Logger.Warn("Keyboard interactive authentication failed.");
                    PlatformLog("Keyboard interactive authentication failed.");

                    sshClient.Dispose();
                    sshClient = null;
                    sftpClient = null;
                    throw new DeployAccessDeniedException("Keyboard interactive authentication failed.", e);
                }
                catch (System.Exception e)
                {
                    Logger.Warn("Could not connect using \"keyboard interactive\" authentication.");
                    PlatformLog("Could not connect using \"keyboard interactive\" authentication.");
                    sshClient.Dispose();
                    throw new DeployAccessDeniedException("Error connecting using keyboard interactive authenticaiton.", e);
                }

            // tmpDir stays null until the remote path is built, which tells the finally block
            // whether there is anything to delete.
            string tmpDir = null;
            try
            {
                var unameCommand = sshClient.CreateCommand("uname");
                var unameOut = unameCommand.Execute();

                // uname prints the kernel name followed by a newline, so the output is trimmed and
                // lowercased before it is compared with darwin.
                if (unameOut.Trim().ToLower() != "darwin")
                {
                    Logger.Warn("Target system is not OSX. 'uname' returned '{0}'", unameOut);
                    PlatformLog("Target system is not OSX. 'uname' returned '{0}'", unameOut);
                    // Throwing here skips the upload and install. The finally block still closes
                    // the clients, and because tmpDir is still null, no delete command is sent.
                    DeployException.Throw("Target system is not OSX. 'uname' returned '{0}'", unameOut);
                }
                else
                {
                    Logger.Info("Target system is OSX");
                    PlatformLog("Target system is OSX");
                }

                // Resolving the path . over SFTP yields the full path of the session's starting
                // directory, under which the temporary directory is created.
                var currentWorkingDirectory = sftpClient.Get(".");

                Logger.Debug("Current remote directory is {0}", currentWorkingDirectory.FullName);

                // TMP directory is <current remote directory>/<guid>
                tmpDir = Path.Combine(currentWorkingDirectory.FullName, System.Guid.NewGuid().ToString());

                Logger.Info("Creating temporary directory");
                PlatformLog("Creating temporary directory");
                Logger.Debug("Creating temporary directory '{0}'", tmpDir);

                sftpClient.CreateDirectory(tmpDir);
                // Permissions are set right after the directory is created, before the archive,
                // script and password file are written into it.
                sftpClient.ChangePermissions(tmpDir, 700);

                // The archive keeps the name AgentSetup.zip because the helper script unzips that
                // exact file and then changes into its AgentSetup folder.
                var remoteSetupZip = Path.Combine(tmpDir, "AgentSetup.zip");

                Logger.Info("Uploading agentinstall to the remote host");
                PlatformLog("Uploading agentinstall to the remote host");

                // Context.Executable.Filename is the local installer archive. It is streamed to
                // the remote path rather than read into memory first.
                using (var sourceStream = System.IO.File.OpenRead(Context.Executable.Filename))
                    sftpClient.UploadFile(sourceStream, remoteSetupZip);

                Logger.Info("Creating helper script");
                PlatformLog("Creating helper script");

                var scriptData = new StringBuilder();

                scriptData.AppendLine("#!/bin/sh");
                // The script first changes to its own directory, so the relative names
                // AgentSetup.zip and AgentSetup resolve inside tmpDir however the script is
                // invoked.
                scriptData.AppendLine("cd `dirname \"$0\"`");
                scriptData.AppendLine("unzip AgentSetup.zip");
                scriptData.AppendLine("cd AgentSetup");
                // sudo -S reads the password from standard input, which is redirected from the
                // file named by the script's first argument. If the installer fails, the script
                // exits with 1, so the exit status reports the failure.
                scriptData.AppendFormat("sudo -S installer -pkg CAG.pkg -target LocalSystem < \"$1\" || exit 1");
                // script takes the path of the file holding the password as first param
                scriptData.AppendLine();
                // This line is reached only when the installer step succeeded, so the script ends
                // with the status of echo.
                scriptData.AppendLine("echo 'All done'");

                var scriptStream = new MemoryStream();

                // AutoFlush pushes each Write straight into the MemoryStream, so the bytes are
                // present before the rewind below.
                var scriptWriter = new StreamWriter(scriptStream) {AutoFlush = true};
                scriptWriter.Write(scriptData.ToString());

                scriptStream.Flush();
                // The rewind is required because after writing, the position sits at the end, and
                // UploadFile would read zero bytes.
                scriptStream.Seek(0, SeekOrigin.Begin);

                // The script is run with sh below, so it needs no execute bit.
                sftpClient.UploadFile(scriptStream, Path.Combine(tmpDir, "installagent.sh"));

                var remotePasswordFile = Path.Combine(tmpDir, "installagent.pwd");
                var pwdStream = new MemoryStream();
                var pwdWriter = new StreamWriter(pwdStream) {AutoFlush = true};
                // The trailing newline ends the line that sudo -S reads as the password. A null
                // password becomes an empty line.
                pwdWriter.Write((Context.Credentials.Password ?? string.Empty) + "\n");
                pwdStream.Seek(0, SeekOrigin.Begin);

                sftpClient.UploadFile(pwdStream, remotePasswordFile);
                // The file is tightened after upload and is later deleted with the rest of tmpDir
                // in the finally block.
                sftpClient.ChangePermissions(remotePasswordFile, 600);

                Logger.Info("Running installer via helper script");
                PlatformLog("Running installer via helper script");
                // Both paths are escaped and then wrapped in single quotes, so spaces or quotes in
                // the remote directory stay within a single shell argument.
                var installCommand = sshClient.RunCommand(string.Format("sh '{0}' '{1}'", EscapeSingleQuoted(Path.Combine(tmpDir, "installagent.sh")), EscapeSingleQuoted(remotePasswordFile)));

                // OutputStream holds the script's standard output, which is logged at debug level
                // together with the command text and exit status.
                Logger.Debug("'{0}' exited with code {1} and output '{2}'", installCommand.CommandText,
                             installCommand.ExitStatus, new StreamReader(installCommand.OutputStream).ReadToEnd());

                // Exit status 0 means the installer step succeeded, because the script exits with
                // 1 whenever that step fails.
                if (installCommand.ExitStatus == 0)
                {
                    Logger.Info("Agent installed successfully");
                    PlatformLog("Agent installed successfully");

                    
                }
                else
                {
                    Logger.Info("Helper script returned - {0}", installCommand.ExitStatus);
                    PlatformLog("Helper script returned - {0}", installCommand.ExitStatus);
                    // Any nonzero status, including the 1 from the installer step, fails the
                    // deployment.
                    DeployException.Throw("Helper script returned - {0}", installCommand.ExitStatus);
                }
            }
            catch (SftpPermissionDeniedException e)
            {
                // SFTP permission errors during directory creation or upload are rethrown as
                // DeployException, with the original exception kept as inner exception.
                Logger.Warn("Could not copy agent installer binary onto remote device. Permission denied");
                PlatformLog("Could not copy agent installer binary onto remote device. Permission denied");
                throw new DeployException("Could not copy agent installer binary onto remote device. Permission denied", e);
            }
            catch (SshException e)
            {
                // Other SSH library errors are wrapped the same way, with their message appended
                // to the text.
                Logger.Warn("General SSH exception - {0}", e.Message);
                PlatformLog("General SSH exception - {0}", e.Message);
                throw new DeployException("General SSH exception - " + e.Message, e);
            }
            finally
            {
                // The delete runs only when the temporary path was built and the SSH session is
                // still connected. rm -fR removes the archive, the unpacked files, the script and
                // the password file together.
                if (tmpDir != null && sshClient.IsConnected)
                {
                    Logger.Info("Deleting temporary directory");
                    PlatformLog("Deleting temporary directory");
                    Logger.Debug("Deleting '{0}'", tmpDir);
                    var rmCommand = sshClient.RunCommand(string.Format("rm -fR '{0}'", tmpDir));

                    Logger.Debug("'{0}' exited with code {1} and output '{2}'", rmCommand.CommandText,
                                 rmCommand.ExitStatus, new StreamReader(rmCommand.OutputStream).ReadToEnd());
                }

                // Both clients are closed here on every exit from the try block, whether it
                // succeeded or threw.
                sftpClient.Disconnect();
                sftpClient.Dispose();

                sshClient.Disconnect();
                sshClient.Dispose();
            }
        }

        /// <summary>
        /// Gets the current steps display name
        /// </summary>
        public override string Name
        {
            get
            {
                // Returns the runtime type name, so a subclass reports its own name.
                return GetType().Name;
            }
        }
    }
}
