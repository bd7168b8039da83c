// Stand-in for the AlveNix CAG agent core: endpoint security (installers, connectors and their data).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Exceptions;

namespace AlveNix.Cag.Core.Agent.EndpointSecurity
{
    public enum EndpointSecuritySoftware
    {
        None,
        WR8,
        WR9,
        KasperskyEndpointSecurityForMAC,
        KasperskyEndpointSecurityForMAC10
    }

    public enum SecuritySoftwareCompatibility
    {
        Incompatible,
        Compatible,
        Equal
    }

    public class SecuritySoftwareInfo
    {
        public EndpointSecuritySoftware SecuritySoftware { get; set; }
        public Version Version { get; set; }
        public SecuritySoftwareCompatibility Compatibility { get; set; }
    }

    public class DeploymentOptionsBase
    {
        public string InstallerBaseUrl { get; set; }
    }

    public enum InstallReturnCode
    {
        Success,
        DownloadError,
        RunInstallationError,
        ExceptionDuringInstallation,
        ConnectorUninstalException
    }

    public class InstallResult
    {
        public InstallReturnCode ReturnCode { get; set; }
        public int ExitCode { get; set; }
        public string ProcessStdOut { get; set; }
        public string ProcessStdErr { get; set; }
        public Exception Exception { get; set; }
    }

    public enum ConnectorReturnCode
    {
        Success,
        NotInstalled,
        NotSupported
    }

    public class ConnectorException : CagException
    {
        public ConnectorException()
        {
        }

        public ConnectorException(string message, Exception inner = null)
            : base(message, inner)
        {
        }

        public int Code { get; set; }
        public int SubCode { get; set; }
    }

    public static class EndpointSecurityConsts
    {
        public static class Webroot
        {
            public const string InstallerName = "wsamac.dmg";
        }
    }

    public abstract class SecuritySoftwareInstallerBase : ISecuritySoftwareInstaller
    {
        protected SecuritySoftwareInstallerBase()
        {
            Directory.CreateDirectory(SoftwareInstallerPath);
            Directory.CreateDirectory(SoftwareUninstallerPath);
        }

        public string AccountUid { get; set; }

        public string SoftwareInstallerPath
        {
            get { return Path.Combine(Environment.EndpointSecurityPath, "Installer"); }
        }

        public string SoftwareUninstallerPath
        {
            get { return Path.Combine(Environment.EndpointSecurityPath, "Uninstaller"); }
        }

        public abstract SecuritySoftwareInfo CheckCompatibleProducts(DeploymentOptionsBase options);

        public virtual InstallResult Install(DeploymentOptionsBase options)
        {
            return new InstallResult { ReturnCode = InstallReturnCode.Success };
        }

        public virtual InstallResult InstallConnector(DeploymentOptionsBase options)
        {
            return new InstallResult { ReturnCode = InstallReturnCode.Success };
        }

        public abstract InstallResult UninstallSecuritySofware(DeploymentOptionsBase options);

        /// <summary>
        /// Downloads a zip and extracts it into the folder.
        /// </summary>
        public static InstallReturnCode DownloadComponent(Uri address, string folder)
        {
            var zip = Path.GetTempFileName();
            try
            {
                using (var client = new WebClient())
                    client.DownloadFile(address, zip);
                Directory.CreateDirectory(folder);
                ZipFile.ExtractToDirectory(zip, folder);
                return InstallReturnCode.Success;
            }
            catch (WebException)
            {
                return InstallReturnCode.DownloadError;
            }
            finally
            {
                File.Delete(zip);
            }
        }

        /// <summary>
        /// Downloads a file from the first address that serves it.
        /// </summary>
        public static InstallReturnCode DownloadComponent2(Uri[] addresses, string folder, string fileName)
        {
            foreach (var address in addresses)
            {
                try
                {
                    var uri = address.AbsolutePath.EndsWith("/") ? new Uri(address, fileName) : address;
                    using (var client = new WebClient())
                        client.DownloadFile(uri, Path.Combine(folder, fileName));
                    return InstallReturnCode.Success;
                }
                catch (WebException)
                {
                }
            }
            return InstallReturnCode.DownloadError;
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}

namespace AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel
{
    using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;

    public interface ISecuritySoftwareInstaller : IDisposable
    {
        SecuritySoftwareInfo CheckCompatibleProducts(DeploymentOptionsBase options);
        InstallResult Install(DeploymentOptionsBase options);
        InstallResult InstallConnector(DeploymentOptionsBase options);
        InstallResult UninstallSecuritySofware(DeploymentOptionsBase options);
    }

    public interface ISecurityConnector : IDisposable
    {
        ConnectorReturnCode Initialize(EndpointSecuritySoftware product);
        AppStatus GetAppStatus();
        ConfigObject GetAppStatistics();
        IEnumerable<InfectedItem> GetStoredItems(StoredItemContainer container, int startAt, int count);
    }

    public interface ISecurityConnectorFull : ISecurityConnector
    {
        ConnectorReturnCode ChangePassword(string password, string[] passwordArea);
        ConnectorReturnCode SetLicense(SecurityProductLicense license);
        ConnectorReturnCode DeleteLicense(SecurityProductLicense license);
        ConnectorReturnCode ImportPolicy(string configFile);
    }

    public interface IPolicyCreator
    {
    }

    public interface ISecurityFactory
    {
        ISecuritySoftwareInstaller MakeInstaller();
        ISecurityConnectorFull MakeConnector();
        IPolicyCreator MakePolicyCreator();
    }

    /// <summary>
    /// Gives a plain connector the full surface: calls it supports go to it, the others are not supported.
    /// </summary>
    public class SecurityConnectorAdapter : ISecurityConnectorFull
    {
        private readonly ISecurityConnector _connector;

        public SecurityConnectorAdapter(ISecurityConnector connector)
        {
            _connector = connector;
        }

        private ISecurityConnectorFull Full
        {
            get { return _connector as ISecurityConnectorFull; }
        }

        public ConnectorReturnCode Initialize(EndpointSecuritySoftware product) { return _connector.Initialize(product); }
        public AppStatus GetAppStatus() { return _connector.GetAppStatus(); }
        public ConfigObject GetAppStatistics() { return _connector.GetAppStatistics(); }
        public IEnumerable<InfectedItem> GetStoredItems(StoredItemContainer container, int startAt, int count) { return _connector.GetStoredItems(container, startAt, count); }
        public void Dispose() { _connector.Dispose(); }

        public ConnectorReturnCode ChangePassword(string password, string[] passwordArea)
        {
            return Full != null ? Full.ChangePassword(password, passwordArea) : ConnectorReturnCode.NotSupported;
        }

        public ConnectorReturnCode SetLicense(SecurityProductLicense license)
        {
            return Full != null ? Full.SetLicense(license) : ConnectorReturnCode.NotSupported;
        }

        public ConnectorReturnCode DeleteLicense(SecurityProductLicense license)
        {
            return Full != null ? Full.DeleteLicense(license) : ConnectorReturnCode.NotSupported;
        }

        public ConnectorReturnCode ImportPolicy(string configFile)
        {
            return Full != null ? Full.ImportPolicy(configFile) : ConnectorReturnCode.NotSupported;
        }
    }
}

namespace AlveNix.Cag.Core.Agent.EndpointSecurity.Params
{
    public enum AppState
    {
        SECURE,
        FAIL
    }

    public enum AppRtpState
    {
        Enabled,
        Disabled
    }

    public class LicenseInfo
    {
        public DateTime ExpirationDate { get; set; }
    }

    public class RebootInfo
    {
        public bool RebootRequired { get; set; }
        public string ReasonMsg { get; set; }
    }

    public class UpdateInfo
    {
        public DateTime LastUpdateTime { get; set; }
    }

    public class AppStatus
    {
        public LicenseInfo License { get; set; }
        public RebootInfo RebootInfo { get; set; }
        public UpdateInfo UpdateInfo { get; set; }
        public AppRtpState RtpState { get; set; }
        public AppState State { get; set; }
    }

    public abstract class ConfigValue
    {
        protected ConfigValue(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }

        public override string ToString()
        {
            return Convert.ToString(Value);
        }
    }

    public class IntValue : ConfigValue
    {
        public IntValue(int value) : base(value) { }
    }

    public class StringValue : ConfigValue
    {
        public StringValue(string value) : base(value) { }
    }

    public class DateTimeValue : ConfigValue
    {
        public DateTimeValue(DateTime value) : base(value) { }
    }

    public class ConfigObject
    {
        private readonly Dictionary<string, ConfigValue> _values = new Dictionary<string, ConfigValue>();

        public IDictionary<string, ConfigValue> Values
        {
            get { return _values; }
        }
    }

    public enum StoredItemContainer
    {
        DETECTED_THREATS,
        QUARANTINE
    }

    public enum StoredItemStatus
    {
        DETECTED,
        REMEDIATED
    }

    public class InfectedItem
    {
        public string RestorePath { get; set; }
        public string VirusName { get; set; }
        public StoredItemStatus Status { get; set; }
        public StoredItemContainer Container { get; set; }
    }

    public enum LicenseType
    {
        KEY,
        ACTIVATIONCODE
    }

    public class SecurityProductLicense
    {
        public LicenseType Type { get; set; }
        public string Key { get; set; }
    }
}
