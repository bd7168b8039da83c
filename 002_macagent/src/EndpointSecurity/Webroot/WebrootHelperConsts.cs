/*
 * Holds the JSON section keys and the candidate locations of the Webroot agent data: a JSON file
 * under /tmp, and the same plist path written twice, once with a backslash-escaped space and once
 * with a plain one.
 */
namespace MacAgent.EndpointSecurity.Webroot
{
	internal sealed class WebrootHelperConsts
	{
        internal const string PRODUCTSTATUS_TAG = "PRODUCTSTATUS";
        internal const string ACTIVE_TAG = "ACTIVE";
        internal const string HISTORY_TAG = "HISTORY";

		internal static string AGENTDATAPATH_JSON = "/tmp/WRAgentData";
		internal static string AGENTDATAPATH_PLIST = "/Library/Application\\ Support/Webroot/WRAgentData.plist";
        internal static string AGENTDATAPATH_PLIST2 = "/Library/Application Support/Webroot/WRAgentData.plist";
	}
}
