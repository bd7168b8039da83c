/*
 * Tests the Webroot installer and connector against real file system paths. Each test builds its
 * own state on disk: an app bundle under /Applications, and agent data as a plist or as JSON. It
 * then calls an installer or connector from the factory and checks the result and the files left
 * behind. The constructor runs Dispose before it sets anything up, and Dispose runs again after
 * each test. Dispose restores PATH, deletes the app, the agent data folder and the temp folder,
 * and clears WebrootHelper's cache. The plist fragments come from Int, Str and Threat, and
 * WriteAgentData joins them into a full document.
 */
using System;
using System.IO;
using System.Linq;
using AlveNix.Cag.Core.Agent.EndpointSecurity;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Webroot;
using MacAgent.EndpointSecurity.Webroot;
using Mono.Unix.Native;
using Xunit;

namespace UnitTests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so every test starts
    /// from the cleanup the constructor also runs.
    /// </summary>
    public class WebrootTests : DeviceTest, IDisposable
    {
        private const string App = "/Applications/Webroot SecureAnywhere.app";
        /// <summary>
        /// These are the two forms of agent data; the tests write one form or both.
        /// </summary>
        private readonly string _plist = WebrootHelperConsts.AGENTDATAPATH_PLIST2, _json = WebrootHelperConsts.AGENTDATAPATH_JSON;
        /// <summary>
        /// _path keeps PATH as it was at construction, so Dispose can undo the folder that
        /// UninstallRemovesAppAndAgentData puts in front of it.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "WebrootTests"), _path = Environment.GetEnvironmentVariable("PATH");
        private readonly WebrootSecurityFactory _factory = new WebrootSecurityFactory();

        public WebrootTests()
        {
            // Cleaning first removes anything an earlier run left when it stopped before its own
            // Dispose.
            Dispose();
            Directory.CreateDirectory("/Applications");
            // This puts the endpoint security folder under _temp, which is where the asserts look
            // for the Installer and Uninstaller subfolders; Dispose deletes the folder again.
            Environment.SetEnvironmentVariable("CAG_ENDPOINT_SECURITY_PATH", _temp);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            // The agent data folder is deleted whole, so WriteAgentData always creates it empty.
            foreach (var dir in new[] { App, Path.GetDirectoryName(_plist), _temp })
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            // File.Delete gives no error for a file that is absent from a folder that exists.
            File.Delete(_json);
            // The cache is cleared so the next test's calls are not answered from data an earlier
            // test wrote.
            WebrootHelper.CleanCache();
        }

        /// <summary>
        /// For example, Int("ThreatsRemoved", 2) gives
        /// "&lt;key&gt;ThreatsRemoved&lt;/key&gt;&lt;integer&gt;2&lt;/integer&gt;".
        /// </summary>
        private static string Int(string key, long value) => $"<key>{key}</key><integer>{value}</integer>";
        /// <summary>
        /// A null value gives an empty string, which lets a test leave a key out of the plist
        /// entirely. For example, Str("Version", null) adds nothing.
        /// </summary>
        private static string Str(string key, string value) => value == null ? "" : $"<key>{key}</key><string>{value}</string>";
        private static string Threat(string name, string path) => $"<dict>{Str("ThreatName", name)}{Str("ThreatPath", path)}</dict>";

        private void WriteAgentData(string status, string threats = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_plist));
            // The status pairs go inside the PRODUCTSTATUS dict. The threats text follows it as
            // siblings in the top-level dict, such as the ACTIVE and HISTORY arrays.
            File.WriteAllText(_plist, $"<plist><dict><key>PRODUCTSTATUS</key><dict>{status}</dict>{threats}</dict></plist>");
        }

        private static void WriteApp(string versionKey, string version)
        {
            Directory.CreateDirectory(Path.Combine(App, "Contents"));
            // A null key still creates the bundle folder but writes no Info.plist. The last row of
            // the version theory uses this, and so does the uninstall test.
            if (versionKey != null)
                File.WriteAllText(Path.Combine(App, "Contents", "Info.plist"), $"<plist><dict>{Str(versionKey, version)}</dict></plist>");
        }

        [Theory]
        [InlineData("CFBundleVersion", "9.1.0.0", "8.0.9.60", "WR8 8.0.9.60 Compatible")]
        [InlineData("CFBundleVersion", "8.0.9.58", null, null)]
        [InlineData("CFBundleVersion", "8.0.9.59", null, "WR8 8.0.9.59 Compatible")]
        [InlineData("CFBundleShortVersionString", "9.0.0.0", null, "WR9 9.0.0.0 Compatible")]
        [InlineData(null, null, null, "WR8 8.0.9.59 Compatible")]
        public void FindsAppWithVersionFromAgentDataElseInfoPlist(string infoKey, string infoVersion, string agentVersion, string expected)
        {
            WriteApp(infoKey, infoVersion);
            if (agentVersion != null)
                WriteAgentData(Str("Version", agentVersion));

            var info = _factory.MakeInstaller().CheckCompatibleProducts(new WebrootDeploymentOptions());

            // Folding the result into one string lets a null result and all three fields be
            // checked in a single assert.
            Assert.Equal(expected, info == null ? null : $"{info.SecuritySoftware} {info.Version} {info.Compatibility}");
        }

        [Fact]
        public void NoAppCleansAgentData()
        {
            // This writes an empty PRODUCTSTATUS dict; this test only needs the file to exist.
            WriteAgentData("");
            File.WriteAllText(_json, "{}");

            Assert.Null(_factory.MakeInstaller().CheckCompatibleProducts(new WebrootDeploymentOptions()));
            // With no app bundle the check gives null and removes both agent data files.
            Assert.False(File.Exists(_plist) || File.Exists(_json));
        }

        [Fact]
        public void InstallDownloadsAndRunsScript()
        {
            // Adding "/" makes the file URI name a folder, so a file name resolved against it
            // keeps the folder instead of replacing its last segment.
            var server = Directory.CreateDirectory(Path.Combine(_temp, "server")).FullName;
            // The content "dmg" lets the copy in the Installer folder be compared byte for byte.
            File.WriteAllText(Path.Combine(server, EndpointSecurityConsts.Webroot.InstallerName), "dmg");
            var result = _factory.MakeInstaller().Install(new WebrootDeploymentOptions { InstallerBaseUrl = new Uri(server + "/").AbsoluteUri, ProductKey = "KEY", Language = "en" });

            Assert.Equal(InstallReturnCode.Success, result.ReturnCode);
            var folder = Path.Combine(_temp, "Installer");
            Assert.Equal("dmg", File.ReadAllText(Path.Combine(folder, EndpointSecurityConsts.Webroot.InstallerName)));
            // These lines are the install log, one line per step, in the order the steps ran.
            Assert.Equal(new[] { "Mounting package ...", "Copying Webroot into Application folder ...", "Installing Webroot ...", "Unmounting package ...", "Done" },
                File.ReadAllLines(Path.Combine(folder, "cag_webroot_install.log")));
            // the script holds the product key: for the agent's user alone
            Assert.Equal(FilePermissions.S_IRWXU, Mode(Path.Combine(_temp, "Uninstaller", "install.sh")));
        }

        /// <summary>
        /// Auth codes map to flags: 1 basic, 2 digest, 3 negociate, 4 ntlm, and any other code,
        /// such as 7, gives auth_any_0. With no host, the line ends after the language option. With
        /// a null user, no user or password flag is written.
        /// </summary>
        [Theory]
        [InlineData(null, 1, "u", "-language='en'\n")]
        [InlineData("proxy", 1, "u", "-proxy_auth=auth_basic_1 -proxy_host='proxy' -proxy_port='8080' -proxy_user='u' -proxy_pass='p'\\''w'\n")]
        [InlineData("proxy", 2, null, "-proxy_auth=auth_digest_2 -proxy_host='proxy' -proxy_port='8080'\n")]
        [InlineData("proxy", 3, null, "=auth_negociate_3 ")]
        [InlineData("proxy", 4, null, "=auth_ntlm_4 ")]
        [InlineData("proxy", 7, null, "=auth_any_0 ")]
        public void InstallScriptQuotesOptionsAndPicksProxyAuth(string host, int auth, string user, string expected)
        {
            // The quotes in K'1 and p'w test shell quoting: each ' becomes '\'' inside single
            // quotes, so K'1 becomes 'K'\''1'.
            var script = WebrootInstaller.GenerateInstallScript(new WebrootDeploymentOptions { ProductKey = "K'1", Language = "en", ProxyHost = host, ProxyPort = 8080, ProxyAuth = auth, ProxyUser = user, ProxyPass = "p'w" });

            Assert.Contains("install -keycode='K'\\''1' -silent -language='en'", script);
            Assert.Contains(expected, script);
        }

        [Fact]
        public void UninstallRemovesAppAndAgentData()
        {
            WriteApp(null, null);
            WriteAgentData("");
            File.WriteAllText(_json, "{}");
            // Removing this file first means the later check on its text sees only what this
            // uninstall writes.
            File.Delete(DevicePath("killall"));
            // Putting CagRoot/usr/bin ahead of the saved PATH makes the killall in that folder the
            // one that is found; Dispose restores PATH afterwards.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(CagRoot, "usr", "bin") + ":" + _path);

            Assert.Equal(InstallReturnCode.Success, _factory.MakeInstaller().UninstallSecuritySofware(new WebrootDeploymentOptions()).ReturnCode);

            Assert.False(Directory.Exists(App) || File.Exists(_plist) || File.Exists(_json));
            Assert.Contains("-9 Webroot SecureAnywhere", File.ReadAllText(DevicePath("killall")));
            Assert.Equal(FilePermissions.S_IRWXU, Mode(Path.Combine(_temp, "Uninstaller", "uninstall.sh")));
        }

        [Fact]
        public void ConnectorReportsStatusStatisticsAndThreats()
        {
            // 1800000000 seconds after 1970-01-01 is 2027-01-15 08:00 UTC, the expected
            // expiration. ProtectionEnabled 1 gives SECURE, and AttentionRequired 1 gives
            // RebootRequired true.
            WriteAgentData(Int("ProtectionEnabled", 1) + Int("AttentionRequired", 1) + Int("ExpirationDate", 1800000000) + Int("ThreatsRemoved", 2) + Str("LatestThreat", "Eicar"),
                $"<key>ACTIVE</key><array>{Threat("Eicar", "/Users/a/eicar.com")}</array><key>HISTORY</key><array>{Threat("Old", "/Users/a/old")}</array>");

            using (var connector = _factory.MakeConnector())
            {
                var status = connector.GetAppStatus();
                Assert.Equal((AppState.SECURE, new DateTime(2027, 1, 15, 8, 0, 0), true), (status.State, status.License.ExpirationDate, status.RebootInfo.RebootRequired));
                var statistics = (WebrootStatistics)connector.GetAppStatistics();
                Assert.Equal((2, "Eicar"), (statistics.ThreatsRemoved, statistics.Values["LatestThreat"].ToString()));
                // Start 0 and count 10 cover the single item in each container. ACTIVE maps to
                // DETECTED in DETECTED_THREATS, and HISTORY maps to REMEDIATED in QUARANTINE.
                var items = connector.GetStoredItems(StoredItemContainer.DETECTED_THREATS, 0, 10).Concat(connector.GetStoredItems(StoredItemContainer.QUARANTINE, 0, 10));
                Assert.Equal("Eicar /Users/a/eicar.com DETECTED DETECTED_THREATS, Old /Users/a/old REMEDIATED QUARANTINE", string.Join(", ", items.Select(i => $"{i.VirusName} {i.RestorePath} {i.Status} {i.Container}")));
            }
        }

        [Theory]
        [InlineData(false, "9.0.8.80:0a1b2c", "9.0.8.80")]
        [InlineData(false, null, "0.0.0.0")]
        [InlineData(true, "9.0.8.80:0a1b2c", "9.0.8.80")]
        [InlineData(true, null, "0.0")]
        public void AgentDataMissingKeysFallBack(bool json, string version, string expected)
        {
            // The JSON form carries the same PRODUCTSTATUS object, with Version only when one is
            // given.
            if (json)
                File.WriteAllText(_json, "{\"PRODUCTSTATUS\":{\"ProtectionEnabled\":1" + (version == null ? "" : $",\"Version\":\"{version}\"") + "}}");
            else
                WriteAgentData(Int("ProtectionEnabled", 1) + Str("Version", version));

            var statistics = (WebrootStatistics)_factory.MakeConnector().GetAppStatistics();

            // Infected is absent from both forms, so 0 is its fallback.
            Assert.Equal((1, 0), (statistics.ProtectionEnabled, statistics.Infected));
            Assert.Equal(expected, statistics.Values["Version"].ToString());
        }
    }
}
