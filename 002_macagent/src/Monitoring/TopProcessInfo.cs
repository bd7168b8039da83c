/*
 * Parses one process row of fixed-width `top` output into its PID, command, CPU percentage and
 * private memory. Column start positions and widths come from where the header names appear in the
 * header line. Memory strings with a K/M/G suffix are scaled by decimal multipliers.
 */
using System;
using System.Globalization;
namespace MacAgent.Monitoring
{
	public class TopProcessInfo
	{
		private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

		private TopProcessInfo()
		{
		}
		public static TopProcessInfo ParseFromString(string headers, string procstr)
		{
			TopProcessInfo tpi = new TopProcessInfo();
			/*
			 * Column positions:
			 * PID:       headers.IndexOf("PID")
			 * COMMAND:   headers.IndexOf("COMMAND")
			 * CPU:       headers.IndexOf("%CPU")
			 * VPRVT:     headers.IndexOf("VPRVT")
			 * 
			 * Column lengths: next column start - this column start
			 * PID:       headers.IndexOf("COMMAND") - headers.IndexOf("PID")
			 * COMMAND:   headers.IndexOf("%CPU") - headers.IndexOf("COMMAND")
			 * CPU:       headers.IndexOf("TIME") - headers.IndexOf("%CPU")
			 * VPRVT:     headers.IndexOf("VSIZE") - headers.IndexOf("VPRVT")
			 * 
			 * Column values: procstr.Substring(column position, column length).Trim()
			 */
			int pidIndex = headers.IndexOf("PID");
			int commandIndex = headers.IndexOf("COMMAND");
			// Each width runs to the start of the next header, so the header must list PID,
			// COMMAND, %CPU, TIME, then VPRVT and VSIZE in that order.
			int pidLength = commandIndex - pidIndex;
			int cpuIndex = headers.IndexOf("%CPU");
			int commandLength = cpuIndex - commandIndex;
			int cpuLength = headers.IndexOf("TIME") - cpuIndex;
			int vprvtIndex = headers.IndexOf("VPRVT");
			int vprvtLength = headers.IndexOf("VSIZE") - vprvtIndex;
			// Marker characters such as '-', '+' and '*' are stripped before parsing, so a value
			// like "123*" still reads as 123.
			string pidString = procstr.Substring(pidIndex, pidLength).Trim(new[] { ' ', '\t', '\n', '\r', '-', '+', '*' });
			tpi.PID = int.Parse(pidString);
			tpi.Command = procstr.Substring(commandIndex, commandLength).Trim();
			tpi.CpuUsage = float.Parse(procstr.Substring(cpuIndex, cpuLength).Trim(), CultureInfo.InvariantCulture);
			var vprvStr = procstr.Substring(vprvtIndex, vprvtLength).Trim(new[] { ' ', '\t', '\n', '\r', '+', '-' });
			Logger.Debug("TopProcessInfo VPrvtStr='{0}'", vprvStr);
			string vsizeUnit = vprvStr.Substring(vprvStr.Length - 1, 1);
			// "N/A" in any letter case gives 0; otherwise the last character picks the scale, e.g.
			// "512K" gives 512,000.
			if (vprvStr.ToUpper() == "N/A")
			{
				tpi.RamUsage = 0;
			}
			else if (vsizeUnit.ToUpper() == "M")
			{
				tpi.RamUsage = long.Parse(vprvStr.Substring(0, vprvStr.Length - 1)) * 1000000;
			}
			else if (vsizeUnit.ToUpper() == "K")
			{
				tpi.RamUsage = long.Parse(vprvStr.Substring(0, vprvStr.Length - 1)) * 1000;
			}
			else if (vsizeUnit.ToUpper() == "G")
			{
				tpi.RamUsage = long.Parse(vprvStr.Substring(0, vprvStr.Length - 1)) * 1000000000;
			}
			else
			{
				// it's not yet formatted for humans
				tpi.RamUsage = long.Parse(vprvStr.Substring(0, vprvStr.Length));
			}

			return tpi;
		}

		public int PID { get; private set; }
		public string Command { get; private set; }
		public float CpuUsage { get; private set; }
		public Int64 RamUsage { get; private set; }

		/// <summary>
		/// Returns a fresh instance on every call, with PID 0, a null Command and zero usage.
		/// </summary>
		public static TopProcessInfo NoSuchProcess { get { return new TopProcessInfo(); } }
	}
}
