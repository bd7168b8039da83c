/*
 * Collects the MAC addresses of network interfaces from system_profiler's XML report and returns
 * each as a byte array for BaseNicFilter.
 */
using System;
using System.Linq;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using System.Xml;
using AlveNix.Cag.Core.Util;
using System.Net.NetworkInformation;

namespace MacAgent
{
    public class MacNicFilter : BaseNicFilter
    {
        private readonly IProcessExecutor _processExecutor;

        public MacNicFilter(IProcessExecutor processExecutor)
        {
            _processExecutor = processExecutor;
        }

        protected override byte[][] PhysicalAddresses()
        {
            // The XML form of the network report is parsed instead of the text layout.
            var result = _processExecutor.Execute(new ProcessInfo("/usr/sbin/system_profiler", "-xml SPNetworkDataType"));
             
            if (result.Failed)
            {
                // A failed run throws with the exit code rather than returning an empty list.
                throw new Exception(string.Format("Failed to collect physical addresses. system_profiler returned {0}", result.ExitCode));
            }

            var xml = new XmlDocument();
            xml.LoadXml(result.StandardOutput);
            // Each "MAC Address" key is followed by a string node holding the value. It is
            // upper-cased and stripped of colons before parsing, so "00:1a:2b:3c:4d:5e" becomes
            // "001A2B3C4D5E" and then six bytes.
            return xml.SelectNodes("//key[text()='MAC Address']/following-sibling::string[1]").Cast<XmlNode>()
                .Select(x => x.InnerText.ToUpperInvariant().Replace(":", string.Empty))
                .Select(x => PhysicalAddress.Parse(x).GetAddressBytes()).ToArray();
        }

        
    }
}
