using NLog;
using System;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;

namespace MacAgent
{
    /// <summary>
    /// Provides support for shutting down the CAG agent device - by calling OSX's command, entering the command in OSX CLI shutdown
    /// </summary>
    public class DeviceShutdown : IDeviceShutdown
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// All three actions run this one binary and differ only in their arguments. "now" makes
        /// halt and reboot immediate.
        /// </summary>
        public const string ShutdownPath = "/sbin/shutdown";
        public const string ShutdownArgs = "-h now";
        public const string RebootArgs = "-r now";
        public const string LogoffArgs = "-k";

        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceShutdown()
        {

        }

        /// <summary>
        /// Gets a value that represents the ability of a device to shut down
        /// </summary>
        public bool CanShutdownDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value that represents the ability of a device to restart
        /// </summary>
        public bool CanRestartDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value that represents the ability of a device to logoff
        /// </summary>
        public bool CanLogoffDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Shuts down the device
        /// </summary>
        /// <param name="option">The shut down method</param>
        /// <returns>If shut down was successful</returns>
        public bool ShutdownDevice(ShutdownOption option)
        {
            // Success is the inverse of the executor's Failed flag. Any exception is logged with
            // its stack trace and turned into false, so callers never see it thrown. The option
            // argument is not consulted.
            var processExecutor = new ProcessExecutor();
            var processInfo = new ProcessInfo(ShutdownPath, ShutdownArgs);

            try
            {
                return !processExecutor.Execute(processInfo).Failed;
            }
            catch (Exception e)
            {
                Logger.Warn("Error shutting down due to '{0}' at {1}", e.Message, e.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Restarts the device
        /// </summary>
        /// <param name="option">The restart method</param>
        /// <returns>If restart was successful</returns>
        public bool RestartDevice(ShutdownOption option)
        {
            // Same contract as ShutdownDevice, using the reboot arguments.
            var processExecutor = new ProcessExecutor();
            var processInfo = new ProcessInfo(ShutdownPath, RebootArgs);

            try
            {
                return !processExecutor.Execute(processInfo).Failed;
            }
            catch (Exception e)
            {
                Logger.Warn("Error rebooting due to '{0}' at {1}", e.Message, e.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Logs off the device
        /// </summary>
        /// <param name="option">The logoff method</param>
        /// <returns>If logoff was successful</returns>
        public bool LogoffDevice(ShutdownOption option)
        {
            // Same contract as ShutdownDevice, using LogoffArgs.
            var processExecutor = new ProcessExecutor();
            var processInfo = new ProcessInfo(ShutdownPath, LogoffArgs);

            try
            {
                return !processExecutor.Execute(processInfo).Failed;
            }
            catch (Exception e)
            {
                Logger.Warn("Error logging off due to '{0}' at {1}", e.Message, e.StackTrace);

                return false;
            }
        }
    }
}
