/*
 * Marks a file as executable by adding a flag to its current file attributes, which keeps the
 * attributes already set. Failures, such as a missing file, are only logged as warnings and never
 * reach the caller.
 */
using System;
using System.IO;
using NLog;
using AlveNix.Cag.Core.Agent.ExtensionPoints;

namespace MacAgent
{
    public class ExecuteFilePermission : IExecuteFilePermision
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Mono's flag for the unix execute bit
        /// </summary>
        private const FileAttributes UnixExecutable = (FileAttributes)int.MinValue;

        public void Execute(string filePath)
        {
            Logger.Info("Setting Execute permission on " + filePath);
            try
            {
                // int.MinValue sets only the top bit of the attribute value.
                File.SetAttributes(filePath, File.GetAttributes(filePath) | UnixExecutable);
            }
            catch (Exception e)
            {
                Logger.Warn("Could not set Execute permission " + e.Message);
            }
        }
    }
}
