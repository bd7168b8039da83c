/*
 * Supplies the deployment framework with the Mac pieces: a setup repository describing the
 * installer package, a fresh deployment context, and an SSH workflow built around a given context.
 * Each call returns a new object, and nothing is cached or shared between calls.
 */
using AlveNix.Cag.Core;
using AlveNix.Cag.Core.Agent.Deployment;
using AlveNix.Cag.Core.Agent.Deployment.Workflow;
using AlveNix.Cag.Core.Agent.ExtensionPoints;

namespace MacAgent.Deployment
{
    public class MacAgentDeployComponentsFactory : IDeployComponentsFactory
    {
        public IAgentSetupRepository CreateAgentRepository()
        {
            return new MacAgentSetupRepository();
        }

        public DeploymentWorkflow CreateWorkflow(DeploymentContext acontext)
        {
            return new MacSSHDeploymentWorkflow(acontext);
        }

        public DeploymentContext CreateContext()
        {
            return new MacSSHDeploymentContext();
        }

        public string DeployMethodName
        {
            get { return "Deployment on OSX  via SSH"; }
        } 
    }
}
