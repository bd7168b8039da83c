/*
 * Holds the product status read from the agent data, filled either key by key from the plist or by
 * Json.NET from the JSON file. Most values are integers that stay 0 when absent. The version
 * arrives as a string through VersionStub, which is serialized under the name Version. It is kept
 * as a System.Version in the Version property, which Json.NET ignores.
 */
namespace MacAgent.EndpointSecurity.Webroot {
    using System;
    using Newtonsoft.Json;


    public class WebrootProductStatus
    {
        public Int32 ProtectionEnabled { get; set; }

        public Int32 PhishingShieldEnabled { get; set; }

        public Int32 WebThreatShieldEnabled { get; set; }

        public Int32 RemediationEnabled { get; set; }

        public Int32 AttentionRequired { get; set; }

        public Int32 Infected { get; set; }

        public Int32 ActiveThreats { get; set; }

        public Int32 HasBeenInfected { get; set; }

        public Int32 WasJustInfected { get; set; }

        public Int32 ActiveScans { get; set; }

        public Int32 ThreatBlocked { get; set; }

        public Int32 ThreatsRemoved { get; set; }

        public String LatestThreat { get; set; }

        public Int32 LastThreatSeen { get; set; }

        public Int32 LastBlockedURL { get; set; }

        public Int32 NumAllowedURLs { get; set; }

        public Int32 NumBlockedURLs { get; set; }

        public Int32 NumOverrides { get; set; }

        public Int32 LastFullScan { get; set; }

        public Int32 LastFullScanDuration { get; set; }

        public Int32 LastQuickScan { get; set; }

        public Int32 LastQuickScanDuration { get; set; }

        public Int32 LastScan { get; set; }

        public Int32 LastScanCount { get; set; }

        public Int32 ScanCount { get; set; }

        public Int32 SystemAnalyzerScore { get; set; }

        public String HardwareScore { get; set; }

        public String ThreatsScore { get; set; }

        public Int32 IsExpired { get; set; }

        public Int32 ExpirationDate { get; set; }

        /// <summary>
        /// The plist parser does not fill this, so it stays 0 on that path, and only JSON can set
        /// it.
        /// </summary>
        public Int32 DaysRemaining { get; set; }

        public Int32 UpdateTime { get; set; }

        [JsonProperty("Version")]
        public String VersionStub
        {
            get
            {
                return (this.Version ?? new Version()).ToString();
            }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    int index = value.IndexOf(":", StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        this.VersionStub = value.Remove(index);
                    }
                    else
                    {
                        this.Version = new Version(value);
                    }
                }
            }
        }

        /// <summary>
        /// Exchange protocol entry in the case of bulk device installs will
        /// include only the Version from the webroot installation. The webroot version string
        /// will also include an unknown token.
        /// [CABR-586]
        /// </summary>
        [JsonIgnore]
        public Version Version { get; set; }
    }
}
