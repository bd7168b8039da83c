using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using AlveNix.Cag.Core.Agent.EndpointSecurity;
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;
using MacAgent.EndpointSecurity;
using Mono.Unix.Native;
using Xunit;

namespace UnitTests
{
    public class KasperskyTests : DeviceTest, IDisposable
    {
        private const string Connectors = "/Library/Application Support/Kaspersky Lab/klnagent_conf/connectors.d";
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "KasperskyTests");
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");
        private readonly MacKasperskyCommandLineFactory _factory = new MacKasperskyCommandLineFactory();

        public KasperskyTests()
        {
            Dispose();
            Directory.CreateDirectory(_temp);
            Environment.SetEnvironmentVariable("CAG_ENDPOINT_SECURITY_PATH", _temp);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(CagRoot, "usr", "local", "bin") + ":" + _path);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            foreach (var dir in new[] { _temp, DevicePath("kav"), "/Library/Application Support/Kaspersky Lab" })
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
        }

        private ISecurityConnectorFull Connector()
        {
            var connector = _factory.MakeConnector();
            Assert.Equal(ConnectorReturnCode.Success, connector.Initialize(EndpointSecuritySoftware.KasperskyEndpointSecurityForMAC10));
            return connector;
        }

        private static SecurityProductLicense License(LicenseType type, string key) => new SecurityProductLicense { Type = type, Key = key };

        private string Statistic(string name) => Connector().GetAppStatistics().Values[name].ToString();

        [Theory]
        [InlineData("wks8.conf", "KasperskyEndpointSecurityForMAC 8.0.0.0")]
        [InlineData("kes10.conf", "KasperskyEndpointSecurityForMAC10 10.0.0.0")]
        [InlineData(null, null)]
        public void FindsProductFromConnectorConfig(string config, string expected)
        {
            Directory.CreateDirectory(Connectors);
            if (config != null)
                File.WriteAllText(Path.Combine(Connectors, config), "");

            var info = _factory.MakeInstaller().CheckCompatibleProducts(new DeploymentOptionsBase());

            Assert.Equal(expected, info == null ? null : $"{info.SecuritySoftware} {info.Version}");
        }

        [Theory]
        [InlineData(true, "account")]
        [InlineData(false, "common")]
        public void UninstallRunsAccountsScriptElseCommonOne(bool accountHasOwn, string expected)
        {
            var ran = Path.Combine(_temp, "ran");
            foreach (var name in accountHasOwn ? new[] { "common", "account" } : new[] { "common" })
            {
                var script = Directory.CreateDirectory(Path.Combine(_temp, name)).FullName;
                File.WriteAllText(Path.Combine(script, "UninstallScript"), $"#!/bin/sh\necho {name} > '{ran}'\n");
                var zip = Path.Combine(_temp, "server", "mac", name == "account" ? "acc1" : "", "UninstallScript.zip");
                Directory.CreateDirectory(Path.GetDirectoryName(zip));
                ZipFile.CreateFromDirectory(script, zip);
            }
            var installer = (SecuritySoftwareInstallerBase)_factory.MakeInstaller();
            installer.AccountUid = "acc1";

            var options = new DeploymentOptionsBase { InstallerBaseUrl = new Uri(Path.Combine(_temp, "server") + "/").AbsoluteUri };

            Assert.Equal(InstallReturnCode.Success, installer.UninstallSecuritySofware(options).ReturnCode);
            Assert.Equal(expected, File.ReadAllText(ran).Trim());
            Assert.Equal(FilePermissions.S_IRWXU, Mode(Path.Combine(installer.SoftwareUninstallerPath, "UninstallScript")));
        }

        [Fact]
        public void SetLicenseAddsKey()
        {
            Assert.Equal(ConnectorReturnCode.Success, Connector().SetLicense(License(LicenseType.KEY, "AB\"12")));

            Assert.Equal("AB\"12", Statistic("Key 1"));
        }

        [Fact]
        public void LicenceBranches()
        {
            var connector = Connector();

            Assert.Equal(ConnectorReturnCode.Success, connector.SetLicense(null));
            Assert.Throws<ConnectorException>(() => connector.SetLicense(License(LicenseType.ACTIVATIONCODE, "AC")));
            Assert.Throws<ConnectorException>(() => connector.DeleteLicense(License(LicenseType.KEY, "AB")));
            Assert.Equal("0", Statistic("Keys"));
        }

        [Fact]
        public void ImportsPolicy()
        {
            var policy = Path.Combine(_temp, "policy.cfg");
            File.WriteAllText(policy, "Policy: strict\n");

            Assert.Equal(ConnectorReturnCode.Success, Connector().ImportPolicy(policy));

            Assert.Equal("strict", Statistic("Policy"));
        }

        [Fact]
        public void StatusIsSecureWhileKavRuns()
        {
            var connector = Connector();
            Assert.Equal(AppState.FAIL, connector.GetAppStatus().State);
            Assert.Empty(connector.GetStoredItems(StoredItemContainer.QUARANTINE, 0, 10));

            // A process named kav: a copy of cat, which ends when its input closes.
            var kav = Path.Combine(_temp, "kav");
            File.Copy("/bin/cat", kav);
            using (var process = Process.Start(new ProcessStartInfo(kav) { UseShellExecute = false, RedirectStandardInput = true }))
            {
                Assert.Equal(AppState.SECURE, connector.GetAppStatus().State);
                process.StandardInput.Close();
                process.WaitForExit();
            }
        }

        [Theory]
        [InlineData("statistics")]
        [InlineData("addkey")]
        [InlineData("import")]
        public void CrashingKavGivesRewordedMessage(string command)
        {
            var connector = Connector();
            WriteDevice("kav/crashed", "");
            Action call = command switch
            {
                "addkey" => () => connector.SetLicense(License(LicenseType.KEY, "AB")),
                "import" => () => connector.ImportPolicy("/dev/null"),
                _ => () => connector.GetAppStatistics()
            };

            Assert.Equal("The 'KAV' command line is not available.", Assert.Throws<ConnectorException>(call).Message);
        }
    }
}
