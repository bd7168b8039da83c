// Stand-in for the AlveNix CAG agent core: the Webroot and Kaspersky parts the Mac plug-in builds on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;
using AlveNix.Cag.Core.Util;

namespace AlveNix.Cag.Core.Agent.EndpointSecurity.Webroot
{
    public class WebrootDeploymentOptions : DeploymentOptionsBase
    {
        public string ProductKey { get; set; }
        public string Language { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public int ProxyAuth { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPass { get; set; }
    }

    public abstract class WebrootInstallerBase : SecuritySoftwareInstallerBase
    {
    }

    public class WebrootPolicyCreator : IPolicyCreator
    {
    }

    public class WebrootStatistics : ConfigObject
    {
        public int ProtectionEnabled { get; set; }
        public int RootkitShieldEnabled { get; set; }
        public int WebThreatShieldEnabled { get; set; }
        public int OfflineShieldEnabled { get; set; }
        public int FirewallEnabled { get; set; }
        public int PhishingShieldEnabled { get; set; }
        public int RemediationEnabled { get; set; }
        public int WasJustInfected { get; set; }
        public int HasBeenInfected { get; set; }
        public int AttentionRequired { get; set; }
        public int Infected { get; set; }
        public int ThreatBlocked { get; set; }
        public int ActiveThreats { get; set; }
        public int ThreatsRemoved { get; set; }
    }
}

namespace AlveNix.Cag.Core.Agent.EndpointSecurity.KasperskyLab
{
    public class KasperskyCommandLinePolicyCreator : IPolicyCreator
    {
    }

    /// <summary>
    /// A Kaspersky connector driven through the product's command line.
    /// </summary>
    public abstract class KasperskyCommandLineConnectorBase : ISecurityConnectorFull
    {
        protected abstract string CommandLine { get; }

        protected abstract RebootInfo GetRebootInfo();

        protected abstract AppState GetAppState();

        protected abstract void ImportConfigFile(string configFile);

        public virtual ConnectorReturnCode Initialize(EndpointSecuritySoftware product)
        {
            return string.IsNullOrEmpty(CommandLine) ? ConnectorReturnCode.NotInstalled : ConnectorReturnCode.Success;
        }

        public AppStatus GetAppStatus()
        {
            return new AppStatus { State = GetAppState(), RebootInfo = GetRebootInfo() };
        }

        /// <summary>
        /// The product's statistics: each "name: value" line that the command line prints.
        /// </summary>
        public virtual ConfigObject GetAppStatistics()
        {
            var result = new ProcessExecutor().Execute(new ProcessInfo(CommandLine, "statistics") { WorkingDirectory = Environment.EndpointSecurityPath });
            if (result.Failed)
                throw new ConnectorException(string.IsNullOrEmpty(result.StandardOutput) ? result.StandardError : result.StandardOutput) { Code = result.ExitCode };

            var statistics = new ConfigObject();
            foreach (var line in result.StandardOutput.Split('\n').Where(l => l.Contains(":")))
            {
                var index = line.IndexOf(':');
                statistics.Values[line.Substring(0, index).Trim()] = new StringValue(line.Substring(index + 1).Trim());
            }
            return statistics;
        }

        public ConnectorReturnCode ImportPolicy(string configFile)
        {
            ImportConfigFile(configFile);
            return ConnectorReturnCode.Success;
        }

        public abstract ConnectorReturnCode ChangePassword(string password, string[] passwordArea);

        public abstract ConnectorReturnCode SetLicense(SecurityProductLicense license);

        public abstract ConnectorReturnCode DeleteLicense(SecurityProductLicense license);

        public virtual IEnumerable<InfectedItem> GetStoredItems(StoredItemContainer container, int startAt, int count)
        {
            return Enumerable.Empty<InfectedItem>();
        }

        public virtual void Dispose()
        {
        }
    }
}
