/*
 * Detects, installs and removes the WR product on macOS for the endpoint-security framework.
 * CheckCompatibleProducts looks for a matching folder under /Applications. It reads a version from
 * WebrootHelper's agent data or from the bundle's Info.plist to choose WR8, WR9 or nothing.
 * Install downloads the disk image into SoftwareInstallerPath, writes a shell script from
 * GenerateInstallScript into SoftwareUninstallerPath, makes it owner-executable and runs it with a
 * 15-minute limit. UninstallSecuritySofware does the same with GenerateUninstallScript through
 * ProcessExecutor. Exceptions inside their main try blocks become a null result or an
 * InstallResult code.
 */
namespace MacAgent.EndpointSecurity.Webroot
{
    using AlveNix.Cag.Core.Agent.EndpointSecurity;
    using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
    using AlveNix.Cag.Core.Agent.EndpointSecurity.Webroot;
    using AlveNix.Cag.Core.Util;
    using MacAgent.Plist;
    using Mono.Unix.Native;
    using NLog;
    using System;
    using System.Linq;
    using System.IO;
    using System.Diagnostics;
    using System.Text;

    public class WebrootInstaller : WebrootInstallerBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public override SecuritySoftwareInfo CheckCompatibleProducts(DeploymentOptionsBase options)
        {
            try
            {
                // Takes the first directory matching the "*Webroot*" pattern, and with several
                // matches the choice follows GetDirectories order. If /Applications cannot be
                // listed, the outer catch logs the error and returns null.
                String path = Directory.GetDirectories("/Applications", "*Webroot*").FirstOrDefault();

                // Is there a path?
                if (!String.IsNullOrEmpty(path))
                {
                    Version productVersion = null;

                    // Try to get the version from the agent data.
                    if (WebrootHelper.TryGetAgentData(out WebrootAgentData agentData))
                    {
                        productVersion = agentData.ProductStatus.Version;
                    }
                    else
                    {
                        try
                        {
                            // Try using product info.
                            string pathToInfo = Path.Combine(path, Path.Combine("Contents", "Info.plist"));
                            // Any failure here is swallowed and leaves productVersion null. That
                            // covers a missing Info.plist, a root that is not a dictionary, or a
                            // version string Version cannot parse, such as "8", which has no minor
                            // part.
                            DictPlistElement infoPlistElement = PlistReader.ReadPlist(File.ReadAllText(pathToInfo)).Content.GetInstanceOf<DictPlistElement>();

                            // First try to get build version.
                            if (infoPlistElement.TryGetValue("CFBundleVersion", out StringPlistElement sValue))
                            {
                                productVersion = new Version(sValue.Value);
                            }
                            else if (infoPlistElement.TryGetValue("CFBundleShortVersionString", out sValue))
                            {
                                productVersion = new Version(sValue.Value);
                            }
                        }
                        catch
                        {
                            // Just null version at this point.
                        }
                    }

                    // Do we have a product version?
                    Version minVersion = new Version(8, 0, 9, 59);
                    productVersion = productVersion ?? minVersion;
                    if (productVersion >= minVersion)
                    {
                        return new SecuritySoftwareInfo
                        {
                            SecuritySoftware = productVersion < new Version(9, 0, 0, 0) ? EndpointSecuritySoftware.WR8 : EndpointSecuritySoftware.WR9,
                            Version = productVersion,
                            Compatibility = SecuritySoftwareCompatibility.Compatible,
                        };
                    }
                    else
                    {
                        Logger.Warn("AES - Webroot of version '{0}' was found but the version have to be bigger than '{1}'.", productVersion, minVersion);
                    }
                }
                else
                {
                    // Just in case if the publisher is lying and not installing anything
                    // then it is better delete information about installation.
                    WebrootHelper.CleanupWebrootData();
                }
            }
            catch (Exception exc)
            {
                Logger.Warn("AES - Unable to check if on this machine was installed any compatible Webroot product. Message-{0}", exc.Message);
            }

            return null;
        }

        private void PrepareEnvironment()
        {
        }

        /// <summary>
        /// Quotes a value for safe use as a single shell word.
        /// </summary>
        private static string ShellQuote(string value)
        {
            // Wraps the value in single quotes and rewrites each embedded quote as '\'' (close the
            // quote, add an escaped quote, reopen). For example a'b becomes 'a'\''b', and null
            // becomes ''.
            return "'" + (value ?? String.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Generates the WR installation script.
        /// </summary>
        internal static string GenerateInstallScript(WebrootDeploymentOptions options)
        {
            // The script logs progress to cag_webroot_install.log relative to the working
            // directory. It mounts the downloaded image at /Volumes/Webroot, copies the app bundle
            // into /Applications, runs the bundle's binary with install arguments and then
            // detaches the image. Only the option values pass through ShellQuote; the fixed names
            // are written as literals.
            var sb = new StringBuilder();

            sb.AppendLine("#!/bin/sh");

            sb.AppendFormatLine("cat /dev/null > {0}", "cag_webroot_install.log");
            sb.AppendFormatLine("echo Mounting package ... >> {0}", "cag_webroot_install.log");
            // The installer name is inserted unquoted and relative, so it is resolved against the
            // working directory, which Install sets to SoftwareInstallerPath where the image was
            // downloaded.
            sb.AppendFormatLine("hdiutil attach {1} -quiet -mountpoint \"{0}\"", "/Volumes/Webroot", EndpointSecurityConsts.Webroot.InstallerName);
            sb.AppendFormatLine("echo Copying Webroot into Application folder ... >> {0}", "cag_webroot_install.log");
            sb.AppendFormatLine("cp -r \"{0}/{1}.app\" /Applications", "/Volumes/Webroot", "Webroot SecureAnywhere");
            sb.AppendFormatLine("echo Installing Webroot ... >> {0}", "cag_webroot_install.log");
            // AppendFormat adds no newline, so the proxy switches below go on this same command
            // line, and the AppendLine after the proxy block ends it.
            sb.AppendFormat("\"/Applications/{0}.app/Contents/MacOS/{0}\" install -keycode={1} -silent -language={2}", "Webroot SecureAnywhere", ShellQuote(options.ProductKey), ShellQuote(options.Language));

            if (!String.IsNullOrEmpty(options.ProxyHost))
            {
                String proxyAuth;

                // Maps the numeric ProxyAuth option to the installer's switch value: 1 to 4 select
                // basic, digest, negotiate and NTLM, and 0 or any other number selects auth_any_0.
                switch (options.ProxyAuth)
                {
                    case 1: proxyAuth = "auth_basic_1"; break;

                    case 2: proxyAuth = "auth_digest_2"; break;

                    case 3: proxyAuth = "auth_negociate_3"; break;

                    case 4: proxyAuth = "auth_ntlm_4"; break;

                    default: proxyAuth = "auth_any_0"; break;
                }

                sb.AppendFormat(" -proxy_auth={0}", proxyAuth);
                sb.AppendFormat(" -proxy_host={0}", ShellQuote(options.ProxyHost));
                sb.AppendFormat(" -proxy_port={0}", ShellQuote(Convert.ToString(options.ProxyPort)));
                // User and password are added only as a pair and only when a user is given. A null
                // ProxyPass alongside a user becomes the empty word ''.
                if (!String.IsNullOrEmpty(options.ProxyUser))
                {
                    sb.AppendFormat(" -proxy_user={0}", ShellQuote(options.ProxyUser));
                    sb.AppendFormat(" -proxy_pass={0}", ShellQuote(options.ProxyPass));
                }
            }

            sb.AppendLine();
            sb.AppendFormatLine("echo Unmounting package ... >> {0}", "cag_webroot_install.log");
            sb.AppendFormatLine("hdiutil detach \"{0}\"", "/Volumes/Webroot");
            sb.AppendFormatLine("echo Done >> {0}", "cag_webroot_install.log");

            // The script always ends with exit 0, so its exit status does not show whether
            // mounting, copying or installing worked.
            sb.AppendLine("exit 0");

            return sb.ToString();
        }

        /// <summary>
        /// Generates a script to uninstall WR.
        /// </summary>
        internal static string GenerateUninstallScript()
        {
            // Unloads the launch daemon, the launch agent and the kernel extension first. It then
            // deletes the daemon binaries, kills remaining processes, and removes the app bundle,
            // the support folder and the launchd plists. Last, it deletes two agent data files.
            // Commands run one after another with no error checks.
            var sb = new StringBuilder();

            sb.AppendLine("#!/bin/sh");

            //Launch Daemons. Not directories
            sb.AppendLine("launchctl unload /Library/LaunchDaemons/com.webroot.security.mac.plist");
            sb.AppendLine("launchctl unload /Library/LaunchAgents/com.webroot.WRMacApp.plist");
            sb.AppendLine("kextunload /Library/Extensions/SecureAnywhere.kext");
            sb.AppendLine("rm /usr/local/bin/WSDaemon");
            sb.AppendLine("rm /usr/local/bin/WFDaemon");
            sb.AppendLine("killall -9 WSDaemon");
            sb.AppendLine("killall -9 WFDaemon");
            sb.AppendFormatLine("killall -9 \"{0}\"", "Webroot SecureAnywhere");
            sb.AppendLine("rm -rf /Library/Extensions/SecureAnywhere.kext");
            sb.AppendFormatLine("rm -rf \"/Applications/{0}.app\"", "Webroot SecureAnywhere");
            sb.AppendLine("rm -rf \"/Library/Application Support/Webroot/\"");
            sb.AppendLine("rm /Library/LaunchAgents/com.webroot.WRMacApp.plist");
            sb.AppendLine("rm /Library/LaunchDaemons/com.webroot.security.mac.plist");

            //That really needs to go because AES does not work apparently with it.
            sb.AppendFormatLine("rm {0}", WebrootHelperConsts.AGENTDATAPATH_JSON);
            // This removes the JSON file and the first plist path, which is a different pair from
            // the one CleanupWebrootData deletes.
            sb.AppendFormatLine("rm {0}", WebrootHelperConsts.AGENTDATAPATH_PLIST);

            sb.AppendLine("exit 0");

            return sb.ToString();
        }

        public override InstallResult Install(DeploymentOptionsBase options)
        {
            try
            {
                // Creates the download folder; CreateDirectory does nothing if it already exists.
                Directory.CreateDirectory(this.SoftwareInstallerPath);

                PrepareEnvironment();

                // Direct cast, so options of another type throw InvalidCastException, which the
                // catch below turns into ExceptionDuringInstallation.
                var wrOptions = (WebrootDeploymentOptions)options;

                // A single download source built from InstallerBaseUrl. An invalid URL throws
                // UriFormatException and also ends in ExceptionDuringInstallation.
                Uri[] installers = new[] { new Uri(options.InstallerBaseUrl) };

                Logger.Info("AES - Downloading Webroot. {0}", string.Join(";", installers.Select(u => u.ToString()).ToArray()));
                // Any non-Success download code is returned as is, and no script is written.
                var downloadResult = SecuritySoftwareInstallerBase.DownloadComponent2(installers, this.SoftwareInstallerPath, EndpointSecurityConsts.Webroot.InstallerName);
                if (InstallReturnCode.Success != downloadResult)
                {
                    return new InstallResult { ReturnCode = downloadResult };
                }

                // Prepare install script before installation.
                Logger.Info("AES - Installing WR.");
                // The script is stored in SoftwareUninstallerPath, while the process runs with
                // SoftwareInstallerPath as its working directory. The script's relative installer
                // and log names depend on that working directory.
                var installPath = Path.Combine(this.SoftwareUninstallerPath, "install.sh");
                FileUtil.SilentDelete(installPath);
                File.WriteAllText(installPath, GenerateInstallScript(wrOptions));

                // Make script executable.
                Syscall.chmod(installPath, FilePermissions.S_IRWXU);

                // The script is passed to /bin/sh as an argument. Both output streams are
                // redirected so they can be returned when the run times out.
                var startInfo = new ProcessStartInfo("/bin/sh", installPath);
                startInfo.WorkingDirectory = this.SoftwareInstallerPath;
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
                using (Process process = Process.Start(startInfo))
                {
                    if (null == process)
                    {
                        return new InstallResult { ReturnCode = InstallReturnCode.RunInstallationError, ProcessStdOut = "Unable to start installation process." };
                    }

                    // Both streams are drained asynchronously before waiting, since a child that
                    // fills an unread pipe would block and never exit.
                    var stdOut = process.StandardOutput.ReadToEndAsync();
                    var stdErr = process.StandardError.ReadToEndAsync();
                    // On timeout the process is killed and given one more second. If it has exited
                    // by then, its exit code and captured output are returned; otherwise only a
                    // timeout message is. Both cases report RunInstallationError.
                    if (!process.WaitForExit((int)TimeSpan.FromMinutes(15).TotalMilliseconds))
                    {
                        process.Kill();
                        return process.WaitForExit(1000)
                            ? new InstallResult { ReturnCode = InstallReturnCode.RunInstallationError, ExitCode = process.ExitCode, ProcessStdOut = stdOut.Result, ProcessStdErr = stdErr.Result }
                            : new InstallResult { ReturnCode = InstallReturnCode.RunInstallationError, ProcessStdOut = "Process has exited with timeout." };
                    }
                }
                // Any exit within the 15 minutes reaches this point and is reported as Success.
                Logger.Info("AES - WR was installed.");
                return new InstallResult { ReturnCode = InstallReturnCode.Success };
            }
            catch (Exception exc)
            {
                return new InstallResult { ReturnCode = InstallReturnCode.ExceptionDuringInstallation, Exception = exc };
            }
        }

        public override InstallResult UninstallSecuritySofware(DeploymentOptionsBase options)
        {
            // Unlike Install, this method creates the uninstaller folder outside the try, so a
            // failure there reaches the caller.
            var uninstallPath = Path.Combine(this.SoftwareUninstallerPath, "uninstall.sh");
            if (!Directory.Exists(this.SoftwareUninstallerPath))
            {
                Directory.CreateDirectory(this.SoftwareUninstallerPath);
            }

            try
            {
                // Prepare uninstall script before uninstallation.
                Logger.Info("AES - Uninstalling WR.");

                //Clear script
                FileUtil.SafeDelete(uninstallPath);
                string command = GenerateUninstallScript();
                FileUtil.SilentDelete(uninstallPath);
                File.WriteAllText(uninstallPath, command);
                Syscall.chmod(uninstallPath, FilePermissions.S_IRWXU);

                // Runs the script path through ProcessExecutor with a 15-minute limit. When the
                // result is Failed, its exit code and both streams go into the returned
                // InstallResult.
                var executor = new ProcessExecutor();
                var startInfo = new ProcessInfo(uninstallPath) { TimeOut = (int)TimeSpan.FromMinutes(15).TotalMilliseconds };
                ProcessResult processResult = executor.Execute(startInfo);

                if (processResult.Failed)
                {
                    return new InstallResult
                    {
                        ReturnCode = InstallReturnCode.RunInstallationError,
                        ExitCode = processResult.ExitCode,
                        ProcessStdOut = processResult.StandardOutput,
                        ProcessStdErr = processResult.StandardError,
                    };
                }

                return new InstallResult { ReturnCode = InstallReturnCode.Success };
            }
            catch (Exception exc)
            {
                return new InstallResult { ReturnCode = InstallReturnCode.ExceptionDuringInstallation, Exception = exc };
            }
        }
    }
}
