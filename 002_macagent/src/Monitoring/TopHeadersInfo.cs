/*
 * Reads CPU and physical-memory usage from the header lines of macOS `top` output. Each line is
 * split at ':' and matched by its label, and the values are pulled out with regular expressions;
 * usage that is not found stays 0.
 */
using AlveNix.Cag.Core.Agent.Monitoring;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace MacAgent.Monitoring
{
	public class TopHeadersInfo
	{
		private TopHeadersInfo()
		{
		}

		public static TopHeadersInfo ParseFromText(List<string> text)
		{
			TopHeadersInfo thi = new TopHeadersInfo();

			foreach(string line in text)
			{
				string[] parts = line.Split(':');
				if (parts[0].Trim() == "CPU usage")
				{
					// Usage is 100 minus the idle percentage: "CPU usage: 3.5% user, 6.2% sys,
					// 90.30% idle" gives 9.7.
					string pattern = @"(\d+\.\d+)% idle";
					Match m = Regex.Match(parts[1], pattern);
					if (m.Success)
					{
						thi.CpuUsage = 100.0f - float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
					}
				}
				else if (parts[0].Trim() == "PhysMem")
				{
					// Units are decimal: "8000M used" gives 8000 × 1,000,000 = 8e9.
					string pattern = @"(\d+)([M|G|k]) used";
					Match m = Regex.Match(parts[1], pattern);
					if(m.Success)
					{
						int val = int.Parse(m.Groups[1].Value);
						int mult = 1;
						if(m.Groups[2].Value == "M")
						{
							mult = 1000000;
						}
						else if (m.Groups[2].Value == "k")
						{
							mult = 1000;
						}
						else if (m.Groups[2].Value == "G")
						{
							mult = 1000000000;
						}

						thi.MemoryUsage = ((float)val * mult);
					}
				}
			}

			return thi;
		}

		public float CpuUsage { get; private set; }
		public float MemoryUsage { get; private set; }
	}
}
