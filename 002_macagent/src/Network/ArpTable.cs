/*
 * Runs the system arp tool with numeric output and turns each line into an ArpEntry of IP and MAC
 * address. If the tool fails, an empty list is returned. Lines that cannot be parsed are skipped
 * one by one instead of aborting the read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlveNix.Cag.Core.Agent.Networking;
using System.Net;
using AlveNix.Cag.Core.Util;

namespace MacAgent.Network
{
    public class ArpTable : IArpTable
    {
        const string ArpPath = "/usr/sbin/arp";
        const string ArpArgs = "-a -n -l";

        public IList<ArpEntry> GetEntries()
        {
            var arpEntries = new List<ArpEntry>();

            ProcessInfo arpProcessInfo = new ProcessInfo(ArpPath, ArpArgs);
            ProcessExecutor processExecutor = new ProcessExecutor();
            ProcessResult arpResult = processExecutor.Execute(arpProcessInfo);

            if (arpResult.Failed)
            {
                return arpEntries;
            }
           
            var reader = new StringReader(arpResult.StandardOutput);
            // The first output line is a header, not an entry.
            reader.ReadLine(); // Skip the first line
            string line = reader.ReadLine();
            // Reading stops at the end of output or at the first empty line.
            do
            {
                try
                {
                    var arpInfo = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only the first two columns are used: address, then MAC.
                    if (arpInfo.Length > 1)
                    {
                        ArpEntry entry = new ArpEntry()
                        {
                            Address = IPAddress.Parse(arpInfo[0].Trim()),
                            MacAddress = arpInfo[1].Trim(),
                        };
                        // Unresolved neighbours show "(incomplete)" in place of a MAC and are left
                        // out.
                        if (entry.MacAddress.ToLower() != "(incomplete)")
                        {
                            arpEntries.Add(entry);
                        }
                    }
                }
                catch { }
                line = reader.ReadLine();
            } while (!String.IsNullOrEmpty(line));


            return arpEntries; 
        }
    }
}
