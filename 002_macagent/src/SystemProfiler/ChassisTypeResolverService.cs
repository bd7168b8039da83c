using System;
using System.Collections.Generic;
using System.Linq;
using AlveNix.Cag.Core.Util;
using MacAgent.Plist;
using NLog;

namespace MacAgent.SystemProfiler
{
    /// <summary>
    /// Service to get and cache chassis type so that all callers get the same value. 
    /// </summary>
    public class ChassisTypeResolverService : IChassisTypeResolverService
    {
        private readonly ISystemProfilerService _systemProfilerService;

        /*
        Many callers may want to know the chassis type concurrently.
        To avoid extra system_profiler executions, we cache chassis type result for the first call and return it to all other callers.
        The cache is filled under a double-checked lock.
        */
        private volatile string _cachedChassisType; // initialized with NULL
        private readonly object _syncRoot = new object();

        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        public ChassisTypeResolverService(
            ISystemProfilerService systemProfilerService
            )
        {
            _systemProfilerService = systemProfilerService;
        }

        /// <remarks>
        /// Trying strategy
        /// 1. Run system_profiler
        /// 2. Try with model ID if previous step fails
        /// </remarks>
        public string ResolveChassisType(string fallbackModelID = null)
        {
            if (_cachedChassisType != null)
            {
                _log.Info("Chassis type resolved from cache: {chassisType}", _cachedChassisType);
                return _cachedChassisType;
            }
            lock (_syncRoot)
            {
                // Checked again because another thread may have filled the cache while this one
                // waited for the lock.
                if (_cachedChassisType != null)
                {
                    _log.Info("Chassis type resolved from cache: {chassisType}", _cachedChassisType);
                    return _cachedChassisType;
                }

                // 1. Try system_profiler
                _log.Info("Resolving chassis type via system_profiler");
                // This is null only when system_profiler gives no usable value. An unmapped
                // machine_model still yields "2", so the fallback model ID is then never tried.
                var chassisType = ResolveFromSystemProfiler();
                if (chassisType != null)
                {
                    _log.Info("Chassis type resolved from system_profiler: {chassisType}", chassisType);
                    _cachedChassisType = chassisType;
                    return chassisType;
                }

                // 2. Try fallback model ID
                if (!string.IsNullOrWhiteSpace(fallbackModelID))
                {
                    _log.Info("Unable to resolve chassis type via system_profiler. Using provided model ID: {modelID}", fallbackModelID);
                    chassisType = ResolveFromModelID(fallbackModelID);
                    _log.Info("Model ID resolved chassis type: {chassisType} for model ID {modelID}", chassisType, fallbackModelID);
                    // ResolveFromModelID never returns null, so this path always fills the cache.
                    _cachedChassisType = chassisType;
                    return chassisType;
                }

                // 3. All methods failed, return Unknown
                _log.Warn("Unable to resolve chassis type. No fallback model ID provided. Defaulting to Unknown(2)");
                // Unknown is cached too, so system_profiler is not run again for the lifetime of
                // this instance.
                _cachedChassisType = "2"; // Unknown
                return "2"; // Unknown
            }
        }

        /// <summary>
        /// Resolves chassis type using a Mac model identifier (e.g., "MacBookPro18,1", "iMac20,1")
        /// </summary>
        /// <param name="modelID">Mac device identifier from SPHardwareDataType (machine_model field)</param>
        /// <returns>Chassis type ID as string</returns>
        private string ResolveFromModelID(string modelID)
        {
            // Reached with blank input only from the machine_model path; the caller's fallback is
            // checked for blank input before the call.
            if (string.IsNullOrWhiteSpace(modelID))
            {
                _log.Warn("Model ID is null or empty, defaulting to Unknown chassis type");
                return "2";
            }

            // Keys in _deviceIDs are lowercase and the dictionary compares case-sensitively, so
            // the ID is lowered first: "Mac14,5" matches "mac14,5".
            if (_deviceIDs.TryGetValue(modelID.ToLowerInvariant(), out var chassisType))
            {
                _log.Info("Resolved chassis type {chassisType} for model ID '{modelID}' via exact match", chassisType, modelID);
                return chassisType;
            }

            // Try pattern-based fallback
            if (modelID.Contains("macbookpro", StringComparison.OrdinalIgnoreCase))
            {
                _log.Info("Resolved chassis type {chassisType} for model ID '{modelID}' via pattern match", "27", modelID);
                return "27";
            }
            if (modelID.Contains("macbookair", StringComparison.OrdinalIgnoreCase))
            {
                _log.Info("Resolved chassis type {chassisType} for model ID '{modelID}' via pattern match", "38", modelID);
                return "38";
            }
            if (modelID.Contains("macbook", StringComparison.OrdinalIgnoreCase))
            {
                _log.Info("Resolved chassis type {chassisType} for model ID '{modelID}' via pattern match", "37", modelID);
                return "37";
            }
            if (modelID.Contains("imac", StringComparison.OrdinalIgnoreCase))
            {
                _log.Info("Resolved chassis type {chassisType} for model ID '{modelID}' via pattern match", "33", modelID);
                return "33";
            }
            if (modelID.Contains("macmini", StringComparison.OrdinalIgnoreCase))
            {
                _log.Info("Resolved chassis type {chassisType} for model ID '{modelID}' via pattern match", "39", modelID);
                return "39";
            }
            if (modelID.Contains("macpro", StringComparison.OrdinalIgnoreCase))
            {
                _log.Info("Resolved chassis type {chassisType} for model ID '{modelID}' via pattern match", "40", modelID);
                return "40";
            }

            _log.Warn("No mapping found for model ID '{modelID}', defaulting to Unknown chassis type", modelID);
            return "2"; // Unknown
        }

        /// <summary>
        /// Attempts to resolve chassis type from system_profiler output using machine_name first,
        /// then machine_model as fallback if machine_name is not found
        /// </summary>
        /// <returns>Chassis type ID as string, or null if resolution fails</returns>
        private string ResolveFromSystemProfiler()
        {
            try
            {
                // Run the system_profiler command for hardware data - result is plist xml
                var result = _systemProfilerService.RunAndParse("SPHardwareDataType");
                // The service returns null on any failed run, so null rather than an exception is
                // the usual failure signal here.
                if (result == null)
                {
                    _log.Warn("system_profiler returned null, unable to resolve chassis type");
                    return null;
                }

                // Get dict containing items
                var itemsDictionary = result.Content.GetInstanceOf<ArrayPlistElement>().Value[0].GetInstanceOf<DictPlistElement>().Value["_items"].GetInstanceOf<ArrayPlistElement>().Value[0].GetInstanceOf<DictPlistElement>();

                // First try machine_name (preferred method)
                var chassisType = ResolveFromMachineName(itemsDictionary);
                // machine_name wins over machine_model when both map to a type.
                if (chassisType != null)
                {
                    return chassisType;
                }

                // Fallback to machine_model if machine_name resolution failed
                _log.Info("machine_name resolution failed, attempting machine_model fallback");
                chassisType = ResolveFromMachineModel(itemsDictionary);
                if (chassisType != null)
                {
                    return chassisType;
                }

                _log.Warn("Unable to resolve chassis type from both machine_name and machine_model");
                return null;
            }
            catch (Exception ex)
            {
                // Every failure, including malformed plist, becomes null so the caller can go on
                // to the model ID fallback.
                _log.Warn(ex, "Failed to resolve chassis type from system_profiler");
                return null;
            }
        }

        /// <summary>
        /// Resolves chassis type from machine_name field in system_profiler items dictionary
        /// </summary>
        /// <param name="itemsDictionary">Dictionary containing system_profiler items</param>
        /// <returns>Chassis type ID as string, or null if resolution fails</returns>
        private string ResolveFromMachineName(DictPlistElement itemsDictionary)
        {
            try
            {
                // Try to get the machine_name value
                if (!itemsDictionary.Value.TryGetValue("machine_name", out var machineNameObj))
                {
                    _log.Warn("machine_name field not found in system_profiler output");
                    return null;
                }

                // The type pattern also rejects a null value.
                if (!(machineNameObj is StringPlistElement machineNameElement))
                {
                    _log.Warn("machine_name field is not a string element");
                    return null;
                }

                var machineName = machineNameElement.Value;

                // If machine_name is empty or just "Mac", return null to trigger fallback
                if (string.IsNullOrWhiteSpace(machineName) || machineName.Trim().Equals("Mac", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Info("machine_name is too generic ('{machineName}'), will try machine_model fallback", machineName);
                    return null;
                }

                _log.Info("Attempting to resolve chassis type from machine_name: '{machineName}'", machineName);

                // Map machine_name to chassis type
                if (machineName.Contains("macbook pro", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Info("Resolved chassis type {chassisType} from machine_name '{machineName}'", "27", machineName);
                    return "27";
                }
                if (machineName.Contains("macbook air", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Info("Resolved chassis type {chassisType} from machine_name '{machineName}'", "38", machineName);
                    return "38";
                }
                if (machineName.Contains("macbook", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Info("Resolved chassis type {chassisType} from machine_name '{machineName}'", "37", machineName);
                    return "37";
                }
                if (machineName.Contains("imac", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Info("Resolved chassis type {chassisType} from machine_name '{machineName}'", "33", machineName);
                    return "33";
                }
                if (machineName.Contains("mac mini", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Info("Resolved chassis type {chassisType} from machine_name '{machineName}'", "39", machineName);
                    return "39";
                }
                if (machineName.Contains("mac studio", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Info("Resolved chassis type {chassisType} from machine_name '{machineName}'", "39", machineName);
                    // Mac Studio uses same chassis type as Mac Mini
                    return "39";
                }
                if (machineName.Contains("mac pro", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Info("Resolved chassis type {chassisType} from machine_name '{machineName}'", "40", machineName);
                    return "40";
                }

                _log.Warn("Unrecognized machine_name '{machineName}', will try machine_model fallback", machineName);
                return null;
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "Error while resolving chassis type from machine_name");
                return null;
            }
        }

        /// <summary>
        /// Resolves chassis type from machine_model field in system_profiler items dictionary
        /// </summary>
        /// <param name="itemsDictionary">Dictionary containing system_profiler items</param>
        /// <returns>Chassis type ID as string, or null if resolution fails</returns>
        private string ResolveFromMachineModel(DictPlistElement itemsDictionary)
        {
            try
            {
                // Try to get the machine_model value
                if (!itemsDictionary.Value.TryGetValue("machine_model", out var machineModelObj))
                {
                    _log.Warn("machine_model field not found in system_profiler output");
                    return null;
                }

                if (!(machineModelObj is StringPlistElement machineModelElement))
                {
                    _log.Warn("machine_model field is not a string element");
                    return null;
                }

                var machineModel = machineModelElement.Value; // e.g., "MacBookPro18,1", "iMac20,1", "MacBookAir10,1"

                _log.Info("Attempting to resolve chassis type from machine_model: '{machineModel}'", machineModel);

                // Delegate to the shared model ID resolution method
                return ResolveFromModelID(machineModel);
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "Error while resolving chassis type from machine_model");
                return null;
            }
        }

        /// <summary>
        /// Keys must be lowercase to be found. A duplicate key makes the initializer throw, so the
        /// service fails to construct. The capacity matches the 45 entries, and adding more entries
        /// just grows the dictionary.
        /// </summary>
        private readonly Dictionary<string, string> _deviceIDs = new Dictionary<string, string>(45)
        {
            { "mac14,5", "27" },
            { "mac14,6", "27" },
            { "mac14,7", "27" },
            { "mac14,9", "27" },
            { "mac14,10", "27" },
            { "mac15,3", "27" },
            { "mac15,6", "27" },
            { "mac15,7", "27" },
            { "mac15,8", "27" },
            { "mac15,9", "27" },
            { "mac15,10", "27" },
            { "mac15,11", "27" },
            { "mac16,1", "27" },
            { "mac16,5", "27" },
            { "mac16,6", "27" },
            { "mac16,7", "27" },
            { "mac16,8", "27" },
            { "mac17,2", "27" },
            { "mac17,6", "27" },
            { "mac17,7", "27" },
            { "mac17,8", "27" },
            { "mac17,9", "27" },

            { "mac16,2", "33" },
            { "mac16,3", "33" },

            { "mac14,2", "38" },
            { "mac14,15", "38" },
            { "mac15,12", "38" },
            { "mac15,13", "38" },
            { "mac16,12", "38" },
            { "mac16,13", "38" },
            { "mac17,3", "38" },
            { "mac17,4", "38" },

            { "mac17,5", "37" },

            { "mac14,12", "39" },
            { "mac14,3", "39" },
            { "mac16,10", "39" },
            { "mac16,11", "39" },
            { "mac16,15", "39" },
            { "mac13,1", "39" },
            { "mac13,2", "39" },
            { "mac14,13", "39" },
            { "mac14,14", "39" },
            { "mac16,9", "39" },
            { "mac15,14", "39" },

            { "mac14,8", "40" },
        };
    }
}
