/*
 * Holds one threat entry's path, name and detection value, filled by WebrootHelper's plist parser.
 */
namespace MacAgent.EndpointSecurity.Webroot
{
    using System;

    public class WebrootThreatData
    {
        public String ThreatPath { get; set; }
        public String ThreatName { get; set; }
        public Int32 Detected { get; set; }
    }
}
