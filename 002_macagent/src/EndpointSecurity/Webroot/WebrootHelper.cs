/*
 * Reads the WR agent's status data from disk and keeps it in a short-lived cache. TryGetAgentData
 * is the entry point. Under one lock it returns the cached object while it is still fresh.
 * Otherwise it tries two plist paths and then a JSON path in turn, takes the first that parses,
 * and stores the outcome with a new 15-second expiry. The plist path builds a WebrootAgentData by
 * hand and gives each absent key a default, while the JSON path leaves the mapping to Json.NET.
 * CleanCache makes the next call read the files again, and CleanupWebrootData deletes two of the
 * data files.
 */
namespace MacAgent.EndpointSecurity.Webroot
{
    using AlveNix.Cag.Core.Util;
    using MacAgent.Plist;
    using NLog;
    using System;
    using System.Linq;
    using System.IO;
    using Newtonsoft.Json;

    /// <summary>
    /// This class helps to parse available WR data.
    /// </summary>
    internal sealed class WebrootHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Expiry moment of the cached data, in DateTime.Now ticks (local time). It is zero after
        /// CleanCache, so it is then never later than the current time.
        /// </summary>
        private static long m_agentDataCacheTime;

        /// <summary>
        /// Result of the last file read. It is null when every source failed, and then the next
        /// call reads the files again even before the expiry.
        /// </summary>
        private static WebrootAgentData m_agentDataCache;

        /// <summary>
        /// Guards both cache fields together and also serializes the file reads, so concurrent
        /// callers wait for one read instead of each parsing the files.
        /// </summary>
        private static readonly Object m_agentDataCacheLock = new Object();

        /// <summary>
        /// This method tries to get Agent Data.
        /// First, tries to parse Plist.
        /// </summary>
        public static bool TryGetAgentData(out WebrootAgentData data)
        {
            lock (m_agentDataCacheLock)
            {
                // Both conditions are needed, because a null cache is never served even inside its
                // 15 seconds. Example: a successful read at 10:00:00 sets the expiry to 10:00:15,
                // and calls up to that tick return the same object.
                if (null != m_agentDataCache && DateTime.Now.Ticks <= m_agentDataCacheTime)
                {
                    data = m_agentDataCache;
                    return true;
                }

                // The finally block reads data, so it must hold a value on every path, including
                // an exception thrown before any parser assigns it.
                data = null;

                try
                {
                    // Short-circuit order sets the priority: the first plist, then the second
                    // plist, then JSON. A later source is read only if the earlier ones returned
                    // false, and each failing call leaves data null.
                    return TryGetAgentDataPlist(WebrootHelperConsts.AGENTDATAPATH_PLIST, out data)
                        || TryGetAgentDataPlist(WebrootHelperConsts.AGENTDATAPATH_PLIST2, out data)
                        || TryGetAgentDataJson(WebrootHelperConsts.AGENTDATAPATH_JSON, out data);
                }
                finally
                {
                    // Runs whether the chain succeeded, failed or threw, so the cache always holds
                    // the latest attempt. A failed attempt stores null, which the freshness check
                    // above will not serve.
                    m_agentDataCacheTime = DateTime.Now.AddSeconds(15).Ticks;
                    m_agentDataCache = data;
                }
            }
        }

        /// <summary>
        /// Resets both fields under the lock, so the next TryGetAgentData call reads the files
        /// again whatever the previous expiry was.
        /// </summary>
        internal static void CleanCache()
        {
            lock (m_agentDataCacheLock)
            {
                m_agentDataCache = null;
                m_agentDataCacheTime = 0;
            }
        }

        /// <summary>
        /// Deserializes the whole file with Json.NET into WebrootAgentData. A missing file, a parse
        /// exception (logged as a warning) or a file holding only a JSON null all give false with
        /// data set to null.
        /// </summary>
        internal static bool TryGetAgentDataJson(String path, out WebrootAgentData data)
        {
            if (File.Exists(path))
            {
                try
                {
                    data = JsonConvert.DeserializeObject<WebrootAgentData>(File.ReadAllText(path));
                    return data != null;
                }
                catch (Exception exc)
                {
                    Logger.Warn("AES - Unable to parse WR json data. Message-{0}", exc.Message);
                }
            }

            data = null;

            return false;
        }

        internal static bool TryGetAgentDataPlist(String path, out WebrootAgentData data)
        {
            if (File.Exists(path))
            {
                try
                {
                    DictPlistElement plist = PlistReader.ReadPlist(File.ReadAllText(path)).Content.GetInstanceOf<DictPlistElement>();
                    DictPlistElement plistProductStatus = plist.Value[WebrootHelperConsts.PRODUCTSTATUS_TAG].GetInstanceOf<DictPlistElement>();
                    IntegerPlistElement sValueInt;
                    data =
                        new WebrootAgentData
                        {
                            ProductStatus = new WebrootProductStatus
                                                {
                                                    ProtectionEnabled = (int)(plistProductStatus.TryGetValue("ProtectionEnabled", out sValueInt) ? sValueInt.Value : 0),
                                                    PhishingShieldEnabled = (int)(plistProductStatus.TryGetValue("PhishingShieldEnabled", out sValueInt) ? sValueInt.Value : 0),
                                                    WebThreatShieldEnabled = (int)(plistProductStatus.TryGetValue("WebThreatShieldEnabled", out sValueInt) ? sValueInt.Value : 0),
                                                    RemediationEnabled = (int)(plistProductStatus.TryGetValue("RemediationEnabled", out sValueInt) ? sValueInt.Value : 0),
                                                    AttentionRequired = (int)(plistProductStatus.TryGetValue("AttentionRequired", out sValueInt) ? sValueInt.Value : 0),
                                                    Infected = (int)(plistProductStatus.TryGetValue("Infected", out sValueInt) ? sValueInt.Value : 0),
                                                    ActiveThreats = (int)(plistProductStatus.TryGetValue("ActiveThreats", out sValueInt) ? sValueInt.Value : 0),
                                                    HasBeenInfected = (int)(plistProductStatus.TryGetValue("HasBeenInfected", out sValueInt) ? sValueInt.Value : 0),
                                                    WasJustInfected = (int)(plistProductStatus.TryGetValue("WasJustInfected", out sValueInt) ? sValueInt.Value : 0),
                                                    ActiveScans = (int)(plistProductStatus.TryGetValue("ActiveScans", out sValueInt) ? sValueInt.Value : 0),
                                                    ThreatBlocked = (int)(plistProductStatus.TryGetValue("ThreatBlocked", out sValueInt) ? sValueInt.Value : 0),
                                                    ThreatsRemoved = (int)(plistProductStatus.TryGetValue("ThreatsRemoved", out sValueInt) ? sValueInt.Value : 0),
                                                    LatestThreat = plistProductStatus.TryGetValue("LatestThreat", out StringPlistElement sValue) ? sValue.Value : string.Empty,
                                                    LastThreatSeen = (int)(plistProductStatus.TryGetValue("LastThreatSeen", out sValueInt) ? sValueInt.Value : 0),
                                                    LastBlockedURL = (int)(plistProductStatus.TryGetValue("LastBlockedURL", out sValueInt) ? sValueInt.Value : 0),
                                                    NumAllowedURLs = (int)(plistProductStatus.TryGetValue("NumAllowedURLs", out sValueInt) ? sValueInt.Value : 0),
                                                    NumBlockedURLs = (int)(plistProductStatus.TryGetValue("NumBlockedURLs", out sValueInt) ? sValueInt.Value : 0),
                                                    NumOverrides = (int)(plistProductStatus.TryGetValue("NumOverrides", out sValueInt) ? sValueInt.Value : 0),
                                                    LastFullScan = (int)(plistProductStatus.TryGetValue("LastFullScan", out sValueInt) ? sValueInt.Value : 0),
                                                    LastFullScanDuration = (int)(plistProductStatus.TryGetValue("LastFullScanDuration", out sValueInt) ? sValueInt.Value : 0),
                                                    LastQuickScan = (int)(plistProductStatus.TryGetValue("LastQuickScan", out sValueInt) ? sValueInt.Value : 0),
                                                    LastQuickScanDuration = (int)(plistProductStatus.TryGetValue("LastQuickScanDuration", out sValueInt) ? sValueInt.Value : 0),
                                                    LastScan = (int)(plistProductStatus.TryGetValue("LastScan", out sValueInt) ? sValueInt.Value : 0),
                                                    LastScanCount = (int)(plistProductStatus.TryGetValue("LastScanCount", out sValueInt) ? sValueInt.Value : 0),
                                                    ScanCount = (int)(plistProductStatus.TryGetValue("ScanCount", out sValueInt) ? sValueInt.Value : 0),
                                                    SystemAnalyzerScore = (int)(plistProductStatus.TryGetValue("SystemAnalyzerScore", out sValueInt) ? sValueInt.Value : 0),
                                                    HardwareScore = plistProductStatus.TryGetValue("HardwareScore", out sValue) ? sValue.Value : string.Empty,
                                                    ThreatsScore = plistProductStatus.TryGetValue("ThreatsScore", out sValue) ? sValue.Value : string.Empty,
                                                    IsExpired = (int)(plistProductStatus.TryGetValue("IsExpired", out sValueInt) ? sValueInt.Value : 0),
                                                    ExpirationDate = (int)(plistProductStatus.TryGetValue("ExpirationDate", out sValueInt) ? sValueInt.Value : 0),
                                                    UpdateTime = (int)(plistProductStatus.TryGetValue("UpdateTime", out sValueInt) ? sValueInt.Value : 0),
                                                    VersionStub =  plistProductStatus.TryGetValue("Version", out sValue) ? sValue.Value : "0.0.0.0",
                                                }
                        };

                    // Used for both threat lists. Detected is read as a string and parsed with
                    // int.Parse, so a non-numeric value throws and the enclosing try then drops
                    // the whole list it belongs to.
                    Func<DictPlistElement, WebrootThreatData> createThreatData = (DictPlistElement threat) => new WebrootThreatData
                    {
                       Detected = int.Parse(threat.TryGetValue("Detected", out sValue) ? sValue.Value : "0"),
                       ThreatName = threat.TryGetValue("ThreatName", out sValue) ? sValue.Value : string.Empty,
                       ThreatPath = threat.TryGetValue("ThreatPath", out sValue) ? sValue.Value : string.Empty,
                    };

                    try
                    {
                        // Active and history lists are parsed in separate try blocks. A bad or
                        // absent list is only logged and leaves that property unset, while the
                        // method still returns true with the status data. A null array value
                        // becomes an empty array.
                        data.ActiveThreats = (plist.Value[WebrootHelperConsts.ACTIVE_TAG].GetInstanceOf<ArrayPlistElement>().Value ?? Enumerable.Empty<PlistElement>()).Select(at=>at.GetInstanceOf<DictPlistElement>()).Select(threat => createThreatData(threat)).ToArray();
                    }
                    catch (Exception exc)
                    {
                        Logger.Warn("AES - Unable to parse active threats. Message-{0}", exc.Message);
                    }

                    try
                    {
                        // Same handling as the active list, read from HISTORY_TAG.
                        data.HistoryThreats = (plist.Value[WebrootHelperConsts.HISTORY_TAG].GetInstanceOf<ArrayPlistElement>().Value ?? Enumerable.Empty<PlistElement>()).Select(e => e.GetInstanceOf<DictPlistElement>()).Select(threat => createThreatData(threat)).ToArray();
                    }
                    catch (Exception exc)
                    {
                        Logger.Warn("AES - Unable to parse history threats. Message-{0}", exc.Message);
                    }

                    return true;
                }
                catch (Exception exc)
                {
                    Logger.Warn("AES - Unable to parse WR plist data. Message-{0}", exc.Message);
                }
            }

            data = null;

            return false;
        }

        /// <summary>
        /// Deletes the JSON data file and the second plist file and leaves the first plist path in
        /// place. It does not touch the in-memory cache, so a cached object can still be returned
        /// until it expires.
        /// </summary>
        public static void CleanupWebrootData()
        {
            FileUtil.SilentDelete(WebrootHelperConsts.AGENTDATAPATH_JSON);
            FileUtil.SilentDelete(WebrootHelperConsts.AGENTDATAPATH_PLIST2);
        }
    }
}
