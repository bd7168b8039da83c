/*
 * Implements ISecurityFactory for the WR product, returning a new installer, a connector wrapped
 * in SecurityConnectorAdapter, or a policy creator on each call.
 */
namespace MacAgent.EndpointSecurity.Webroot
{
    using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
    using AlveNix.Cag.Core.Agent.EndpointSecurity.Webroot;

    public class WebrootSecurityFactory : ISecurityFactory
    {
        public ISecuritySoftwareInstaller MakeInstaller()
        {
            return new WebrootInstaller();
        }

        public ISecurityConnectorFull MakeConnector()
        {
            return new SecurityConnectorAdapter(new WebrootConnector());
        }

        public IPolicyCreator MakePolicyCreator()
        {
            return new WebrootPolicyCreator();
        }
    }
}
