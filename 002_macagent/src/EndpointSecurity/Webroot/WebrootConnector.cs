/*
 * Reports Webroot status, statistics and threat lists on the Mac from agent data that
 * WebrootHelper.TryGetAgentData supplies as a WebrootAgentData, whose three JSON-mapped sections
 * hold product status, active threats and threat history. Each public call asks TryGetAgentData
 * again and falls back to defaults when it fails: a FAIL status with the current time as
 * expiration, empty statistics, or no items. Initialize does nothing, and Dispose hands cache
 * cleanup to MainLoop.Queue instead of calling it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using AlveNix.Cag.Core.Util;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.EndpointSecurity;
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Webroot;

namespace MacAgent.EndpointSecurity.Webroot
{
    /// <summary>
    /// The PRODUCTSTATUS, ACTIVE and HISTORY keys fill the status and the two threat arrays; with
    /// Json.NET a key absent from the JSON leaves its property null.
    /// </summary>
    [JsonObject]
    public class WebrootAgentData
    {
        [JsonProperty("PRODUCTSTATUS")]
        public WebrootProductStatus ProductStatus { get; set; }

        [JsonProperty("ACTIVE")]
        public WebrootThreatData[] ActiveThreats { get; set; }

        [JsonProperty("HISTORY")]
        public WebrootThreatData[] HistoryThreats { get; set; }
    }

    public class WebrootConnector : ISecurityConnector
    {
        public void Dispose()
        {
            MainLoop.Queue(WebrootHelper.CleanCache);
        }

        public ConnectorReturnCode Initialize(EndpointSecuritySoftware product)
        {
            return ConnectorReturnCode.Success;
        }

        public AppStatus GetAppStatus()
        {
            // Defaults describe an unprotected product: state FAIL, real-time protection disabled,
            // no reboot, and expiration and last update both set to now; they remain whenever no
            // agent data is found, and LastUpdateTime and RtpState are never overwritten below.
            var data = new AppStatus
            {
                License = new LicenseInfo
                {
                    ExpirationDate = DateTime.Now
                },
                RebootInfo = new RebootInfo
                {
                    RebootRequired = false
                },
                UpdateInfo = new UpdateInfo
                {
                    LastUpdateTime = DateTime.Now
                },
                RtpState = AppRtpState.Disabled,
                State = AppState.FAIL
            };

            WebrootAgentData agentData;
            if (WebrootHelper.TryGetAgentData(out agentData))
            {
                // Only when IsExpired is 0 is the Unix timestamp converted, so an expired product
                // keeps the current time as its expiration date.
                if (agentData.ProductStatus.IsExpired == 0)
                    data.License.ExpirationDate = UnixDateTime.Convert(agentData.ProductStatus.ExpirationDate);

                // ProtectionEnabled must be exactly 1 for SECURE; 0 or any other value gives FAIL.
                data.State = (agentData.ProductStatus.ProtectionEnabled == 1) ? AppState.SECURE : AppState.FAIL;

                // A value of 1 is reported through the reboot info, marking a reboot as required
                // with reason AttentionRequired; any other value leaves RebootRequired false.
                if (agentData.ProductStatus.AttentionRequired == 1)
                {
                    data.RebootInfo.RebootRequired = true;
                    data.RebootInfo.ReasonMsg = "AttentionRequired";
                }
            }

            return data;
        }

        public ConfigObject GetAppStatistics()
        {
            WebrootAgentData agentData;
            // Without agent data an empty WebrootStatistics is returned rather than null or an
            // exception.
            if (!WebrootHelper.TryGetAgentData(out agentData))
                return new WebrootStatistics();

            // Rootkit, offline and firewall shields are reported as 0 regardless of agent data;
            // the other typed fields are copied straight from product status.
            var data = new WebrootStatistics
            {
                ProtectionEnabled = agentData.ProductStatus.ProtectionEnabled,
                RootkitShieldEnabled = 0,
                WebThreatShieldEnabled = agentData.ProductStatus.WebThreatShieldEnabled,
                OfflineShieldEnabled = 0,
                FirewallEnabled = 0,
                PhishingShieldEnabled = agentData.ProductStatus.PhishingShieldEnabled,
                RemediationEnabled = agentData.ProductStatus.RemediationEnabled,
                WasJustInfected = agentData.ProductStatus.WasJustInfected,
                HasBeenInfected = agentData.ProductStatus.HasBeenInfected,
                AttentionRequired = agentData.ProductStatus.AttentionRequired,
                Infected = agentData.ProductStatus.Infected,
                ThreatBlocked = agentData.ProductStatus.ThreatBlocked,
                ActiveThreats = agentData.ProductStatus.ActiveThreats,
                ThreatsRemoved = agentData.ProductStatus.ThreatsRemoved
            };

            // Status fields without a typed property go into the Values bag under their own names;
            // each Unix timestamp, including LastBlockedURL, is converted to a DateTime first.
            data.Values.Add("ActiveScans", new IntValue(agentData.ProductStatus.ActiveScans));
            data.Values.Add("LatestThreat", new StringValue(agentData.ProductStatus.LatestThreat));
            data.Values.Add("LastThreatSeen", new DateTimeValue(UnixDateTime.Convert(agentData.ProductStatus.LastThreatSeen)));
            data.Values.Add("LastBlockedURL", new DateTimeValue(UnixDateTime.Convert(agentData.ProductStatus.LastBlockedURL)));
            data.Values.Add("NumAllowedURLs", new IntValue(agentData.ProductStatus.NumAllowedURLs));
            data.Values.Add("NumBlockedURLs", new IntValue(agentData.ProductStatus.NumBlockedURLs));
            data.Values.Add("NumOverrides", new IntValue(agentData.ProductStatus.NumOverrides));
            data.Values.Add("LastFullScan", new DateTimeValue(UnixDateTime.Convert(agentData.ProductStatus.LastFullScan)));
            data.Values.Add("LastFullScanDuration", new IntValue(agentData.ProductStatus.LastFullScanDuration));
            data.Values.Add("LastQuickScan", new DateTimeValue(UnixDateTime.Convert(agentData.ProductStatus.LastQuickScan)));
            data.Values.Add("LastQuickScanDuration", new IntValue(agentData.ProductStatus.LastQuickScanDuration));
            data.Values.Add("LastScan", new DateTimeValue(UnixDateTime.Convert(agentData.ProductStatus.LastScan)));
            data.Values.Add("LastScanCount", new IntValue(agentData.ProductStatus.LastScanCount));
            data.Values.Add("ScanCount", new IntValue(agentData.ProductStatus.ScanCount));
            data.Values.Add("SystemAnalyzerScore", new IntValue(agentData.ProductStatus.SystemAnalyzerScore));
            data.Values.Add("HardwareScore", new StringValue(agentData.ProductStatus.HardwareScore));
            data.Values.Add("ThreatsScore", new StringValue(agentData.ProductStatus.ThreatsScore));
            data.Values.Add("IsExpired", new IntValue(agentData.ProductStatus.IsExpired));
            data.Values.Add("ExpirationDate", new DateTimeValue(UnixDateTime.Convert(agentData.ProductStatus.ExpirationDate)));
            data.Values.Add("DaysRemaining", new IntValue(agentData.ProductStatus.DaysRemaining));
            data.Values.Add("UpdateTime", new DateTimeValue(UnixDateTime.Convert(agentData.ProductStatus.UpdateTime)));
            // The Version entry is taken from VersionStub.
            data.Values.Add("Version", new StringValue(agentData.ProductStatus.VersionStub));

            return data;
        }

        public IEnumerable<InfectedItem> GetStoredItems(StoredItemContainer container, int startAt, int count)
        {
            WebrootAgentData agentData;
            if (WebrootHelper.TryGetAgentData(out agentData))
            {
                // DETECTED_THREATS yields active threats marked DETECTED; any other container
                // returns the history entries as REMEDIATED in QUARANTINE. startAt and count are
                // not applied, so every entry is returned, and the Select is lazy, mapping each
                // threat only as the result is enumerated.
                if (container == StoredItemContainer.DETECTED_THREATS)
                    return agentData.ActiveThreats.Select(t => new InfectedItem
                    {
                        RestorePath = t.ThreatPath,
                        VirusName = t.ThreatName,
                        Status = StoredItemStatus.DETECTED,
                        Container = StoredItemContainer.DETECTED_THREATS
                    });

                return agentData.HistoryThreats.Select(t => new InfectedItem
                {
                    RestorePath = t.ThreatPath,
                    VirusName = t.ThreatName,
                    Status = StoredItemStatus.REMEDIATED,
                    Container = StoredItemContainer.QUARANTINE
                });
            }

            return Enumerable.Empty<InfectedItem>();
        }
    }
}
