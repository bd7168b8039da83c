// Stand-in for the AlveNix CAG agent core: agent deployment to other devices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using AlveNix.Cag.Core.Agent.Deployment.Workflow;
using AlveNix.Cag.Core.Exceptions;

namespace AlveNix.Cag.Core.Agent.Deployment
{
    public class DeploymentCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class DeploymentExecutable
    {
        public string Filename { get; set; }
    }

    public abstract class DeploymentContext
    {
        public string Host { get; set; }
        public DeploymentCredentials Credentials { get; set; }
        public DeploymentExecutable Executable { get; set; }

        public abstract void Validate();
    }

    public class DeployResult
    {
    }

    public interface IFileDeploy
    {
        void Initialize();
        DeployResult DoDeploy(string source);
        bool AutoCleanup { get; set; }
    }

    public class DeployException : CagException
    {
        public DeployException(string message, Exception inner = null)
            : base(message, inner)
        {
        }

        public static void Throw(string format, params object[] args)
        {
            throw new DeployException(string.Format(format, args));
        }
    }

    public class DeployAccessDeniedException : DeployException
    {
        public DeployAccessDeniedException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public interface IAgentSetupRepository
    {
        string SetupFile { get; }
        string ComponentId { get; }
        string InstallerUrlSuffix { get; }
        string ComponentName { get; }
        string Download(string serverUrl, string targetDirectory);
    }

    public abstract class AgentSetupRepository : IAgentSetupRepository
    {
        public abstract string SetupFile { get; }
        public abstract string ComponentId { get; }
        public abstract string InstallerUrlSuffix { get; }
        public abstract string ComponentName { get; }

        /// <summary>
        /// Downloads the setup file from the server URL plus InstallerUrlSuffix; returns its local path.
        /// </summary>
        public string Download(string serverUrl, string targetDirectory)
        {
            Directory.CreateDirectory(targetDirectory);
            var path = Path.Combine(targetDirectory, SetupFile);
            using (var client = new WebClient())
                client.DownloadFile(new Uri(serverUrl.TrimEnd('/') + "/" + InstallerUrlSuffix), path);
            return path;
        }
    }

    public interface IDeployComponentsFactory
    {
        IAgentSetupRepository CreateAgentRepository();
        DeploymentWorkflow CreateWorkflow(DeploymentContext acontext);
        DeploymentContext CreateContext();
        string DeployMethodName { get; }
    }
}

namespace AlveNix.Cag.Core.Agent.Deployment.Workflow
{
    public abstract class DeploymentWorkflow
    {
        private readonly List<string> _log = new List<string>();

        protected DeploymentWorkflow(DeploymentContext context)
        {
            Context = context;
        }

        public DeploymentContext Context { get; private set; }

        public IList<string> Log
        {
            get { return _log; }
        }

        public abstract string Name { get; }

        public IFileDeploy FileDeploy { get; private set; }

        public void Initialize()
        {
            Context.Validate();
            FileDeploy = MakeFileDeploy();
            InternalInitialize();
        }

        public void Start()
        {
            InternalStart();
        }

        protected abstract IFileDeploy MakeFileDeploy();

        protected abstract void InternalInitialize();

        protected abstract void InternalStart();

        protected void PlatformLog(string format, params object[] args)
        {
            var line = string.Format(format, args);
            _log.Add(line);
            Console.WriteLine(line);
        }
    }
}
