using NLog;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;

namespace MacAgent
{
    /// <summary>
    /// This object is created by the factory to be the cag process for mac agent
    /// </summary>
    public class CagProcess : ICagProcess
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ISetupVnc setupVnc;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="setupVnc"></param>
        public CagProcess(ISetupVnc setupVnc)
        {
            this.setupVnc = setupVnc;
        }

        /// <summary>
        /// Starts the CagProcess
        /// </summary>
        public void Starting()
        {
            Logger.Info("MacAgent cag process starting");
        }

        /// <summary>
        /// Stops the CagProcess
        /// </summary>
        public void Stopping()
        {
            // VNC is stopped in both Stopping and StopService, so either shutdown path releases
            // it. The log line comes after, so it only appears if StopVnc returns without
            // throwing.
            setupVnc.StopVnc();
            Logger.Info("MacAgent cag process stopping");
        }

        public void StopService()
        {
            setupVnc.StopVnc();
            Logger.Info("MacAgent cag process stop service");
        }

        /// <summary>
        /// User changes are ignored; the VNC setup is left as it is.
        /// </summary>
        public void UserChanged(string userName) { }
    }
}
