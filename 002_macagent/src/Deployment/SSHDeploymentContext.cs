/*
 * Deployment context for Mac SSH installs that adds no state. Validate is empty, so it never
 * rejects a context.
 */
using AlveNix.Cag.Core.Agent.Deployment;

namespace MacAgent.Deployment
{
    public class MacSSHDeploymentContext : DeploymentContext
    {
        public MacSSHDeploymentContext()
        {
        }

        public override void Validate()
        {
        }
    }
}
