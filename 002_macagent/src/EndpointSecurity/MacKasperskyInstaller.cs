using System;
using System.IO;
using AlveNix.Cag.Core;
using AlveNix.Cag.Core.Agent.EndpointSecurity;
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Util;
using Mono.Unix.Native;
using NLog;

namespace MacAgent.EndpointSecurity
{
    public sealed class MacKasperskyInstaller : SecuritySoftwareInstallerBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static readonly string m_wks8 = "/Library/Application Support/Kaspersky Lab/klnagent_conf/connectors.d/wks8.conf";
        private static readonly string m_kes10 = "/Library/Application Support/Kaspersky Lab/klnagent_conf/connectors.d/kes10.conf";

        public override SecuritySoftwareInfo CheckCompatibleProducts(DeploymentOptionsBase options)
        {
            SecuritySoftwareInfo info = null;
            try
            {
                // A product is identified by the presence of its connector config file. wks8 is
                // checked first, so if both files exist, version 8 is reported. Returns null when
                // neither exists or the check throws.
                if (File.Exists(m_wks8))
                {
                    info = new SecuritySoftwareInfo
                    {
                        SecuritySoftware = EndpointSecuritySoftware.KasperskyEndpointSecurityForMAC,
                        Compatibility = SecuritySoftwareCompatibility.Equal,
                        Version = new Version(8, 0, 0, 0)
                    };
                }
                else if (File.Exists(m_kes10))
                {
                    info = new SecuritySoftwareInfo
                    {
                        SecuritySoftware = EndpointSecuritySoftware.KasperskyEndpointSecurityForMAC10,
                        Compatibility = SecuritySoftwareCompatibility.Equal,
                        Version = new Version(10, 0, 0, 0)
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.Info("AES - Unable to check if on this machine was installed any compatible Kaspersky product. Message-{0}", ex.Message);
            }           

            return info;
        }

        /// <summary>
        /// Failures are logged and swallowed, so a chmod problem only shows up later when the file
        /// is run.
        /// </summary>
        private void chmod(string f, FilePermissions permissions)
        {
            try
            {
                Logger.Debug("chmod {0} {1}", permissions, f);
                Syscall.chmod(f, permissions);
            }
            catch (Exception ex)
            {
                Logger.Warn("chmod {0} {1} failed. message - {2}", permissions, f, ex.Message);
            }
        }

        public override InstallResult InstallConnector(DeploymentOptionsBase options)
        {
            // There is nothing to install for this product, so this always reports success.
            return new InstallResult { ReturnCode = InstallReturnCode.Success };
        }

        public override InstallResult UninstallSecuritySofware(DeploymentOptionsBase options)
        {
            bool? isModuleInstalling;
            // Each context key is seeded only when absent, so values already set elsewhere are
            // kept.
            if (!ControlConnectionContext.Instance.TryGetValue(ControlConnectionContextKeys.IsModuleInstalling, out isModuleInstalling))
            {
                ControlConnectionContext.Instance[ControlConnectionContextKeys.IsModuleInstalling] = null;
            }

            bool? useControlServer;
            if (!ControlConnectionContext.Instance.TryGetValue(ControlConnectionContextKeys.UseControlServer, out useControlServer))
            {
                ControlConnectionContext.Instance[ControlConnectionContextKeys.UseControlServer] = false;
            }

            bool? isUninstallationFinalStep;
            if (!ControlConnectionContext.Instance.TryGetValue(ControlConnectionContextKeys.IsUninstallationFinalStep, out isUninstallationFinalStep))
            {
                ControlConnectionContext.Instance[ControlConnectionContextKeys.IsUninstallationFinalStep] = false;
            }

            var installerAddress = options.InstallerBaseUrl;

            Logger.Info("AES - Starting to download the kes uninstaller.");

            try
            {
                // Any failure on the account-specific path, including an empty AccountUid, falls
                // through to the shared uninstaller in the catch.
                if (string.IsNullOrEmpty(AccountUid))
                    throw new ConnectorException();
                // Uri resolution keeps the base's last segment only if it ends with a slash. A
                // base path /inst/ gives /inst/mac/..., while /inst gives /mac/....
                var remoteAddress = new Uri(new Uri(installerAddress), "mac/" + AccountUid + "/UninstallScript.zip");
                // The target is cleared first so files from an earlier download cannot mix with
                // the new archive.
                if (Directory.Exists(SoftwareUninstallerPath))
                    Directory.Delete(SoftwareUninstallerPath, true);
                var downloadResult = DownloadComponent(remoteAddress, SoftwareUninstallerPath);
                if (downloadResult != InstallReturnCode.Success)
                    throw new ConnectorException("Unable to download uninstaller for security software from " + remoteAddress);
            }
            catch (Exception)
            {
                try
                {
                    var remoteAddress = new Uri(new Uri(installerAddress), "mac/UninstallScript.zip");
                    if (Directory.Exists(SoftwareUninstallerPath))
                        Directory.Delete(SoftwareUninstallerPath, true);
                    var result = DownloadComponent(remoteAddress, SoftwareUninstallerPath);
                    if (result != InstallReturnCode.Success)
                        return new InstallResult { ReturnCode = result };
                }
                catch (Exception ex)
                {
                    return new InstallResult
                    {
                        ReturnCode = InstallReturnCode.ConnectorUninstalException,
                        Exception = ex
                    };
                }
            }

            try
            {
                var timeout = TimeSpan.FromHours(1);
                Logger.Info("AES - Uninstall Kaspersky Endpoint Security [Timeout={0}]", timeout);

                var uninstaller = Path.Combine(SoftwareUninstallerPath, "UninstallScript");
                // Owner read, write and execute are set so the extracted script can be run.
                chmod(uninstaller, FilePermissions.S_IRWXU);

                // One hour is 3,600,000 ms. The executor takes its timeout as int milliseconds.
                var info = new ProcessInfo(uninstaller) { TimeOut = (int)timeout.TotalMilliseconds };
                var result = new ProcessExecutor().Execute(info);
                // A failed run returns its output, error text and exit code for diagnosis instead
                // of throwing.
                if (result.Failed)
                    return new InstallResult { ReturnCode = InstallReturnCode.ConnectorUninstalException, ProcessStdOut = result.StandardOutput, ProcessStdErr = result.StandardError, ExitCode = result.ExitCode };
                return new InstallResult { ReturnCode = InstallReturnCode.Success };
            }
            catch (Exception ex)
            {
                return new InstallResult
                {
                    ReturnCode = InstallReturnCode.ConnectorUninstalException,
                    Exception = ex
                };
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Both working directories are removed. Errors are ignored so disposal never throws.
            try
            {
                if (Directory.Exists(SoftwareInstallerPath))
                    Directory.Delete(SoftwareInstallerPath, true);
                if (Directory.Exists(SoftwareUninstallerPath))
                    Directory.Delete(SoftwareUninstallerPath, true);
            }
            catch
            {
            }
        }
    }
}
