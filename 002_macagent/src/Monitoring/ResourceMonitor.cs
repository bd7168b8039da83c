/*
 * Runs one configured resource check per schedule tick, either by handing the work to an inner CPU
 * or memory monitor or by sampling its own list of disk counters. Initialize builds the inner
 * monitor or the counters from MonitorData, and Execute then calls DoMonitor until the monitor is
 * disposed. Each sampling pass either reports every current value as an alert, or counts threshold
 * breaches per counter and raises one alert after enough consecutive failures. Per-counter failure
 * counts persist across passes in a dictionary, and the queued alert is later resolved when all
 * counters recover or after an auto-resolve period.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Agent.Monitoring;
using MacAgent.Monitoring;
using Logger = NLog.Logger;

namespace MacAgent.Monitoring
{
    internal class ResourceMonitor : Monitor<ResourceMonitorData, ResourceMonitorAlert>
	{
		#region Constants and Fields

		/// <summary>
		/// Disk counters built by CreateMonitors; stays empty when an inner monitor handles CPU or
		/// memory, so DoMonitor's loop then has nothing to sample.
		/// </summary>
		protected List<IResourceCounter> _resourceCounters = new List<IResourceCounter>();

		private const string PerfMonProcessCategory = "Process";
		private const string IdProcess = "ID Process";
		private const string ProcessorTimeCounterName = "% Processor Time";
		private const string MemoryUsedPhysicalCounterName = "% Used Physical";
		/// <summary>
		/// Running breach count per counter, carried between passes; a counter absent from the map
		/// reads as 0 through TryGetValue.
		/// </summary>
		private Dictionary<IResourceCounter, int> _failedCounts = new Dictionary<IResourceCounter, int>();
		/// <summary>
		/// Instance-name to process-id map read by GetProcessId.
		/// </summary>
		private Dictionary<string, int> _instanceProcessId = new Dictionary<string, int>();
		private bool _disposed;
		/// <summary>
		/// Set only for CPU or memory settings; when non-null, DoMonitor and AlertsQueue forward to
		/// it instead of the local counters.
		/// </summary>
		private Monitor<ResourceMonitorData, ResourceMonitorAlert> _innerMonitor;

		private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

		#endregion

		#region Initialization / Disposal

		/// <summary>
		/// Constructor.
		/// </summary>
		public ResourceMonitor()
		{}

		public override bool CanSuspend
		{
			get { return true; }
		}

		/// <summary>
		/// Disposes each counter once; the flag also makes Execute return Disable from then on.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				foreach (IResourceCounter _resourceCounter in _resourceCounters)
				{
					_resourceCounter.Dispose();
				}

				_disposed = true;
			}
		}

		#endregion

		/// <summary>
		/// Gets the resource counters.
		/// </summary>
		public List<IResourceCounter> ResourceCounters
		{
			get { return _resourceCounters; }
		}

		/// <summary>
		/// Chooses the sampling strategy from the runtime type of MonitorData; if it matches none
		/// of the three branches, nothing is created and each pass works over an empty counter
		/// list.
		/// </summary>
		private void CreateMonitors()
		{
			// Performance and process settings take the same path: a CPUUsageMonitor or
			// MemoryUsageMonitor initialized with the settings under the "MonitorData" key; any
			// other usage type leaves both the inner monitor and the counter list empty.
			if (MonitorData is PerformanceResourceMonitorData)
			{
				var perfData = (PerformanceResourceMonitorData)MonitorData;
				if (perfData.UsageType == ResourceUsageType.CPU)
				{
					_innerMonitor = new CPUUsageMonitor();
					Hashtable settings = new Hashtable();
					settings["MonitorData"] = perfData;
					_innerMonitor.Initialize(settings);
				}
				else if (perfData.UsageType == ResourceUsageType.Memory)
				{
					_innerMonitor = new MemoryUsageMonitor();
					Hashtable settings = new Hashtable();
					settings["MonitorData"] = perfData;
					_innerMonitor.Initialize(settings);
				}
			}
			else if (MonitorData is DiskPerformanceResourceMonitorData)
			{
				var diskData = (DiskPerformanceResourceMonitorData)MonitorData;
				var disks = diskData.Disks;
				switch (diskData.SearchCondition)
				{
					// Only the first configured disk is used here; a name of "System" in any
					// letter case is mapped to the root path "/".
					case DiskSearchCondition.Specific:
						var disk = disks[0].Equals("System", StringComparison.CurrentCultureIgnoreCase)
							? "/"
							: disks[0];
						switch (diskData.MeasureType)
						{
							case DiskMeasurementType.PercentageFreeDiskSpace:
								_resourceCounters.Add(new OSXDiskResourceCounter(
									"LogicalDisk",
									"% Free Space",
									disk,
									COUNTER_OPERAND.GREATER_THAN)
								);
								break;
							case DiskMeasurementType.FreeMegabytes:
								// The wrapped counter's reading is divided by 1024 before it is
								// compared, so a raw 20480 becomes 20.
								_resourceCounters.Add(new ConverterCounter(new OSXDiskResourceCounter(
									"LogicalDisk",
									"Free Megabytes",
									disk,
									COUNTER_OPERAND.GREATER_THAN),
									v => v / 1024f)
								);
								break;
							case DiskMeasurementType.DiskQueue:
								// Marked LESS_THAN, so DoMonitor treats readings above the
								// threshold as a breach, the reverse of the free-space counters.
								_resourceCounters.Add(new OSXDiskResourceCounter(
									"PhysicalDisk",
									"Avg. Disk Bytes/Transfer",
									disk,
									COUNTER_OPERAND.LESS_THAN)
								);
								break;
						}
						break;
					case DiskSearchCondition.All:
						switch (diskData.MeasureType)
						{
							case DiskMeasurementType.PercentageFreeDiskSpace:
								// The "_Total" instance stands for all disks at once, so a single
								// counter is added.
								_resourceCounters.Add(new OSXDiskResourceCounter(
									"LogicalDisk",
									"% Free Space",
									"_Total",
									COUNTER_OPERAND.GREATER_THAN)
								);
								break;
							case DiskMeasurementType.FreeMegabytes:
								_resourceCounters.Add(new ConverterCounter(new OSXDiskResourceCounter(
									"LogicalDisk",
									"Free Megabytes",
									"_Total",
									COUNTER_OPERAND.GREATER_THAN),
									v => v / 1024f)
								);
								break;
							case DiskMeasurementType.DiskQueue:
								_resourceCounters.Add(new OSXDiskResourceCounter(
									"PhysicalDisk",
									"Avg. Disk Bytes/Transfer",
									"_Total",
									COUNTER_OPERAND.LESS_THAN)
								);
								break;
						}
						break;
					case DiskSearchCondition.NonSpecific:
						// One counter per configured disk, so each disk is sampled and tracked for
						// failures separately.
						foreach (var diskcfg in disks)
						{
							switch (diskData.MeasureType)
							{
								case DiskMeasurementType.PercentageFreeDiskSpace:
									_resourceCounters.Add(new OSXDiskResourceCounter(
										"LogicalDisk",
										"% Free Space",
										diskcfg,
										COUNTER_OPERAND.GREATER_THAN)
									);
									break;
								case DiskMeasurementType.FreeMegabytes:
									_resourceCounters.Add(new ConverterCounter(new OSXDiskResourceCounter(
										"LogicalDisk",
										"Free Megabytes",
										diskcfg,
										COUNTER_OPERAND.GREATER_THAN),
										v => v / 1024f)
									);
									break;
								case DiskMeasurementType.DiskQueue:
									_resourceCounters.Add(new OSXDiskResourceCounter(
										"PhysicalDisk",
										"Avg. Disk Bytes/Transfer",
										diskcfg,
										COUNTER_OPERAND.LESS_THAN)
									);
									break;
							}
						}
						break;
				}
			}
			else if (MonitorData is ProcessResourceMonitorData)
			{
				var processData = (ProcessResourceMonitorData)MonitorData;
				if (processData.UsageType == ResourceUsageType.CPU)
				{
					_innerMonitor = new CPUUsageMonitor();
					Hashtable settings = new Hashtable();
					settings["MonitorData"] = processData;
					_innerMonitor.Initialize(settings);
				}
				else if (processData.UsageType == ResourceUsageType.Memory)
				{
					_innerMonitor = new MemoryUsageMonitor();
					Hashtable settings = new Hashtable();
					settings["MonitorData"] = processData;
					_innerMonitor.Initialize(settings);
				}
			}
		}

		/// <summary>
		/// Forwards to the inner monitor when there is one, so callers see the inner monitor's
		/// alerts rather than this instance's own queue.
		/// </summary>
		public override List<MonitorAlert> AlertsQueue
		{
			get
			{
				if(_innerMonitor != null)
				{
					return _innerMonitor.AlertsQueue;
				}
				else
				{
					return base.AlertsQueue;
				}
			}
			set
			{
				if(_innerMonitor != null)
				{
					_innerMonitor.AlertsQueue = value;
				}
				else
				{
					base.AlertsQueue = value;
				}
			}
		}

		/// <summary>
		/// Returns Disable after disposal; otherwise it always returns Enable through DoMonitor.
		/// </summary>
		public override MonitorSchedule Execute()
		{
			if (!_disposed)
				return DoMonitor();
			else
				return MonitorSchedule.Disable;
		}

		private MonitorSchedule DoMonitor()
		{
			if (_innerMonitor != null)
			{
				// The schedule the inner monitor returns is not used; this monitor stays enabled.
				_innerMonitor.Execute();
			}
			else
			{
				IDictionary<IResourceCounter, bool> counterStates = new Dictionary<IResourceCounter, bool>();
				// In report-every-value mode the queue is rebuilt on every pass, so it holds only
				// this pass's readings.
				if (!MonitorData.RespondOnThresholdOnly)
					AlertsQueue.Clear();
				foreach (var counter in _resourceCounters)
				{
					_failedCounts.TryGetValue(counter, out var failedCount);
					var value = 0.0f;
					// A negative reading or a failed read skips the counter for this pass, leaving
					// its stored failure count unchanged.
					try
					{
						value = counter.NextValue();
						if (value < 0)
							continue;
					}
					catch (Exception e)
					{
						Logger.Warn(string.Format("Could not take NextValue - {0}", e.Message));
						continue;
					}

					// Report-every-value mode: one alert per counter carries the current value,
					// and the threshold and failure-count logic below is skipped.
					if (!MonitorData.RespondOnThresholdOnly)
					{
						ResourceMonitorAlert alert = null;
						if (MonitorData is PerformanceResourceMonitorData)
						{
							alert = new PerformanceResourceMonitorAlert(
								MonitorData.InstanceID,
								DateTime.UtcNow,
								MonitorSchedule.Enable,
								MonitorData.Severity
								, MonitorData.Response != null ? MonitorData.Response.CreatesTicket : false
								, MonitorData.Response != null ? MonitorData.Response.SendsEmails : false
								, MonitorData.AutoResolveMinutes
								, MonitorData.ThreshHold
								, MonitorData.UsageType
								, value);
						}
						else if (MonitorData is DiskPerformanceResourceMonitorData)
						{
							switch (((DiskPerformanceResourceMonitorData) MonitorData).SearchCondition)
							{
								case DiskSearchCondition.Specific:
									alert = new DiskPerformanceResourceMonitorAlert(
										MonitorData.InstanceID,
										DateTime.UtcNow,
										MonitorSchedule.Enable,
										MonitorData.ThreshHold,
										MonitorData.Severity
										, MonitorData.Response != null ? MonitorData.Response.CreatesTicket : false
										, MonitorData.Response != null ? MonitorData.Response.SendsEmails : false
										, MonitorData.AutoResolveMinutes
										, counter.InstanceName
										, ((DiskPerformanceResourceMonitorData)MonitorData).SearchCondition
										, ((DiskPerformanceResourceMonitorData)MonitorData).MeasureType
										, value);
									break;
								case DiskSearchCondition.NonSpecific:
									alert = new DiskPerformanceResourceMonitorAlert(
										MonitorData.InstanceID,
										DateTime.UtcNow,
										MonitorSchedule.Enable,
										MonitorData.ThreshHold,
										MonitorData.Severity
										, MonitorData.Response != null ? MonitorData.Response.CreatesTicket : false
										, MonitorData.Response != null ? MonitorData.Response.SendsEmails : false
										, MonitorData.AutoResolveMinutes
										, counter.InstanceName
										, ((DiskPerformanceResourceMonitorData)MonitorData).SearchCondition
										, ((DiskPerformanceResourceMonitorData)MonitorData).MeasureType
										, value);
									break;
								// The "_Total" counter has no single disk, so the instance name is
								// sent empty.
								case DiskSearchCondition.All:
									alert = new DiskPerformanceResourceMonitorAlert(
										MonitorData.InstanceID,
										DateTime.UtcNow,
										MonitorSchedule.Enable,
										MonitorData.ThreshHold,
										MonitorData.Severity
										, MonitorData.Response != null ? MonitorData.Response.CreatesTicket : false
										, MonitorData.Response != null ? MonitorData.Response.SendsEmails : false
										, MonitorData.AutoResolveMinutes
										, string.Empty,
										((DiskPerformanceResourceMonitorData)MonitorData).SearchCondition
										, ((DiskPerformanceResourceMonitorData)MonitorData).MeasureType
										, value);
									break;
							}
						}

						AlertsQueue.Add(alert);
						continue;
					}

					// A threshold of -1 turns off the comparison; the stored count is then only
					// checked and saved, not changed.
					if (MonitorData.ThreshHold != -1)
					{
						// Example: a "% Free Space" counter (GREATER_THAN) with threshold 10
						// breaches at 7, while a LESS_THAN counter with threshold 10 breaches at
						// 12. A breach raises the count by one; a good sample lowers it by one but
						// not below 0.
						if (counter.CounterOperand == COUNTER_OPERAND.LESS_THAN ?  value > MonitorData.ThreshHold : value < MonitorData.ThreshHold)
						{
							failedCount++;
							counterStates[counter] = (true);
						}
						else if (failedCount > 0)
						{
							failedCount--;
							counterStates[counter] = (false);
						}
					}
					// The count must exceed FailSampleCount. With FailSampleCount 2, breaches on
					// three passes give counts 1, 2, 3, and the alert is raised on the third.
					if (failedCount > MonitorData.FailSampleCount)
					{
						counterStates[counter] = (true);
						// Only the first alert is raised; while one is queued, further breaches
						// only update the counter states.
						if (AlertCount == 0)
						{
							ResourceMonitorAlert alert = null;
							if (MonitorData is PerformanceResourceMonitorData)
							{
								alert = new PerformanceResourceMonitorAlert(
									MonitorData.InstanceID,
									DateTime.UtcNow,
									MonitorSchedule.Enable,
									MonitorData.Severity
									,MonitorData.Response != null ? MonitorData.Response.CreatesTicket : false
									,MonitorData.Response != null ? MonitorData.Response.SendsEmails : false
									,MonitorData.AutoResolveMinutes
									,MonitorData.ThreshHold
									,MonitorData.UsageType
									,value);
								AlertsQueue.Add(alert);
							}
							else if (MonitorData is DiskPerformanceResourceMonitorData)
							{
								switch (((DiskPerformanceResourceMonitorData)MonitorData).SearchCondition)
								{
									case DiskSearchCondition.Specific:
										alert = new DiskPerformanceResourceMonitorAlert(
											MonitorData.InstanceID,
											DateTime.UtcNow,
											MonitorSchedule.Enable,
											MonitorData.ThreshHold,
											MonitorData.Severity
											, MonitorData.Response != null ? MonitorData.Response.CreatesTicket : false
											, MonitorData.Response != null ? MonitorData.Response.SendsEmails : false
											, MonitorData.AutoResolveMinutes
											, counter.InstanceName
											, ((DiskPerformanceResourceMonitorData)MonitorData).SearchCondition
											, ((DiskPerformanceResourceMonitorData)MonitorData).MeasureType
											, value);
										AlertsQueue.Add(alert);
										break;
									case DiskSearchCondition.NonSpecific:
										alert = new DiskPerformanceResourceMonitorAlert(
											MonitorData.InstanceID,
											DateTime.UtcNow,
											MonitorSchedule.Enable,
											MonitorData.ThreshHold,
											MonitorData.Severity
											, MonitorData.Response != null ? MonitorData.Response.CreatesTicket : false
											, MonitorData.Response != null ? MonitorData.Response.SendsEmails : false
											, MonitorData.AutoResolveMinutes
											, counter.InstanceName
											, ((DiskPerformanceResourceMonitorData)MonitorData).SearchCondition
											, ((DiskPerformanceResourceMonitorData)MonitorData).MeasureType
											, value);
										AlertsQueue.Add(alert);
										break;
									case DiskSearchCondition.All:
										alert = new DiskPerformanceResourceMonitorAlert(
											MonitorData.InstanceID,
											DateTime.UtcNow,
											MonitorSchedule.Enable,
											MonitorData.ThreshHold,
											MonitorData.Severity
											, MonitorData.Response != null ? MonitorData.Response.CreatesTicket : false
											, MonitorData.Response != null ? MonitorData.Response.SendsEmails : false
											, MonitorData.AutoResolveMinutes
											, string.Empty,
											((DiskPerformanceResourceMonitorData)MonitorData).SearchCondition
											, ((DiskPerformanceResourceMonitorData)MonitorData).MeasureType
											, value);
										AlertsQueue.Add(alert);
										break;
								}
							}
						}
					}
					// After an alert the count restarts at 1 (or at 0 when FailSampleCount is 0),
					// so FailSampleCount more breaches push it past the limit again.
					if (failedCount > MonitorData.FailSampleCount && MonitorData.ThreshHold != -1)
					{
						failedCount = (MonitorData.FailSampleCount == 0) ? 0 : 1;
					}
					_failedCounts[counter] = failedCount;
				}

				// The open alert is resolved once every counter that recorded a state this pass is
				// back within its threshold. LINQ All is true on an empty set, so a pass that
				// recorded no state also resolves it.
				if (MonitorData.RespondOnThresholdOnly && (AlertCount == 1))
				{
					ResourceMonitorAlert alert = (ResourceMonitorAlert)AlertsQueue.First();
					if (alert.AlertStatus != AlertStatus.Resolved)
					{
						if (counterStates.Values.All(b => b == false))
						{
							alert.AlertStatus = AlertStatus.Resolved;
							// With a single counter, the resolved alert shows that counter's
							// latest sample; with several, it keeps the value it was raised with.
							alert.Sample = (_resourceCounters.Count == 1) ? _resourceCounters.First().LastSample : alert.Sample;
							_failedCounts.Clear();
							Logger.Info("{0}", alert);
						}
					}
				}

				// Auto-resolve applies only when no counter has a pending failure. Example: with
				// AutoResolveMinutes 15, an alert taken 20 minutes ago is resolved; a value of 0
				// or less disables this.
				if ((AlertCount == 1) && _failedCounts.Values.All(c => c == 0))
				{
					ResourceMonitorAlert alert = (ResourceMonitorAlert)AlertsQueue.First();
					if ((alert.AlertStatus != AlertStatus.Resolved) && (MonitorData.AutoResolveMinutes > 0))
					{
						if ((DateTime.UtcNow - alert.TimeTaken).TotalMinutes > MonitorData.AutoResolveMinutes)
						{
							alert.AlertStatus = AlertStatus.Resolved;
							_failedCounts.Clear();
							Logger.Info("{0}", alert);
						}
					}
				}
			}

			return MonitorSchedule.Enable;
		}

		/// <summary>
		/// The passed settings are ignored; the counters and the inner monitor are built from
		/// MonitorData.
		/// </summary>
		public override void Initialize(IDictionary settings)
		{
			CreateMonitors();
		}
		
		/// <summary>
		/// Returns 0 for an instance name that has no mapping.
		/// </summary>
		protected int GetProcessId(string instanceName)
		{
			try
			{
				return _instanceProcessId[instanceName];
			}
			catch (KeyNotFoundException){}

			return 0;
		}

		public override string ToString()
		{
			return string.Format("ResourceMonitor - {0}", MonitorData.ToString());
		}

		/// <summary>
		/// Disposes and drops all counters and their failure history; the inner monitor is left
		/// untouched.
		/// </summary>
		public override void ClearCounters()
		{
			if(_resourceCounters != null)
				foreach(var counter in _resourceCounters) counter.Dispose();

			_resourceCounters.Clear();
			_failedCounts.Clear();
		}
	}
}
