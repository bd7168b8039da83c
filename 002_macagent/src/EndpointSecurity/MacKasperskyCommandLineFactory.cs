/*
 * Builds the macOS Kaspersky command-line components: an installer, a connector wrapped in
 * SecurityConnectorAdapter to satisfy ISecurityConnectorFull, and a policy creator, each call
 * returning a new instance.
 */
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Agent.EndpointSecurity.KasperskyLab;

namespace MacAgent.EndpointSecurity
{
    public class MacKasperskyCommandLineFactory : ISecurityFactory
    {
        public ISecuritySoftwareInstaller MakeInstaller()
        {
            return new MacKasperskyInstaller();
        }

        public ISecurityConnectorFull MakeConnector()
        {
            return new SecurityConnectorAdapter(new MacKasperskyConnector());
        }

        public IPolicyCreator MakePolicyCreator()
        {
            return new KasperskyCommandLinePolicyCreator();
        }
    }
}
