/*
 * A file deployer that performs no work. Initialize and Dispose are empty, DoDeploy ignores its
 * source and returns a new default result, and AutoCleanup is only stored.
 */
using System;
using AlveNix.Cag.Core.Agent.Deployment;

namespace MacAgent.Deployment
{
    public class MacSSHFileDeploy : IFileDeploy, IDisposable
    {
        public void Initialize()
        {
        }

        public DeployResult DoDeploy(string source)
        {
            return new DeployResult();
        }

        public bool AutoCleanup { get; set; }

        /// <summary>
        /// Nothing to dispose
        /// </summary>
        public void Dispose()
        {
        }
    }
}
