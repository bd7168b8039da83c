/*
 * Holds fixed identifiers for the Mac agent installer package. Each override returns a constant
 * string: the archive name, the component id, the component name and the download path suffix.
 */
using AlveNix.Cag.Core.Agent.Deployment;

namespace MacAgent.Deployment
{
    public sealed class MacAgentSetupRepository : AgentSetupRepository
    {
        /// <summary>
        /// The workflow uploads the archive under this same literal name, and its helper script
        /// unzips it by that name.
        /// </summary>
        public override string SetupFile
        {
            get { return "AgentSetup.zip"; }
        }

        public override string ComponentId
        {
            get { return "EB497C86-593B-46e8-87FE-05CA70B07DF0"; }
        }

        public override string InstallerUrlSuffix
        {
            get { return "profile/downloadMacAgent"; }
        }

        public override string ComponentName
        {
            get { return "MacAgentSetup"; }
        }
    }
}
