/*
 * Drives the Mac Kaspersky product through its kav command-line tool, on top of
 * KasperskyCommandLineConnectorBase, which gets the tool path from the CommandLine override.
 * Initialize must run first: it resolves that path into m_cmd before the base initialization, and
 * ImportConfigFile and SetLicense then launch the tool with a quoted argument in the
 * endpoint-security directory. Health is judged only by whether a process named kav is running.
 * Tool failures become ConnectorException carrying the tool's standard output, with one known
 * crash message swapped for a clearer text; password change, license deletion, stored items and
 * reboot info are not provided.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AlveNix.Cag.Core.Agent.EndpointSecurity;
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Agent.EndpointSecurity.KasperskyLab;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;
using AlveNix.Cag.Core.Util;
using MacAgent.Util;
using Environment = AlveNix.Cag.Core.Agent.Environment;

namespace MacAgent.EndpointSecurity
{
    internal sealed class MacKasperskyConnector : KasperskyCommandLineConnectorBase
    {
        /// <summary>
        /// Null until Initialize runs; holds an empty string when kav was found neither on PATH nor
        /// in the fixed directories.
        /// </summary>
        private string m_cmd;
        protected override string CommandLine
        {
            get { return m_cmd; }
        }

        public override ConnectorReturnCode Initialize(EndpointSecuritySoftware product)
        {
            // Resolved before base.Initialize, so anything the base does during initialization
            // already sees the resolved CommandLine.
            m_cmd = ResolveKasperskyShell();
            return base.Initialize(product);
        }

        private static string ResolveKasperskyShell()
        {
            // When kav is on PATH the bare name is returned rather than a full path; otherwise
            // each fixed directory is probed in order and the first existing file wins.
            var filePath = PathUtil.FindOnPath("kav") ? "kav" : string.Empty;
            if (!string.IsNullOrEmpty(filePath)) return filePath;

            var searchPaths = new[] { "/bin", "/sbin", "/usr/bin", "/usr/sbin", "/usr/local/bin", "/usr/local/sbin" };
            foreach (var p in searchPaths)
            {
                filePath = System.IO.Path.Combine(p, "kav");
                if (System.IO.File.Exists(filePath)) return filePath;
            }

            return string.Empty;
        }

        protected override RebootInfo GetRebootInfo()
        {
            return null;
        }

        protected override AppState GetAppState()
        {
            // Any running process named kav counts as SECURE and none as FAIL; license, updates
            // and settings play no part.
            var p = Process.GetProcessesByName("kav");
            return (p.Length > 0) ? AppState.SECURE : AppState.FAIL;
        }

        protected override void ImportConfigFile(string configFile)
        {
            // The path is quoted with inner quotes backslash-escaped, e.g. my"cfg.xml yields the
            // argument import "my\"cfg.xml".
            var info = new ProcessInfo(CommandLine, string.Format("import \"{0}\"", EscapeQuotes(configFile))) { WorkingDirectory = Environment.EndpointSecurityPath };

            var result = new ProcessExecutor().Execute(info);
            // Only standard output becomes the error message; null output gives an empty message.
            if (result.Failed)
                throw new ConnectorException(ReplaceBadWording(result.StandardOutput ?? string.Empty));
        }


        public override ConnectorReturnCode ChangePassword(string password, string[] passwordArea)
        {
            return ConnectorReturnCode.NotSupported;
        }

        public override ConnectorReturnCode SetLicense(SecurityProductLicense license)
        {
            // A null license means nothing to apply, so it succeeds without running the tool.
            if (license == null) return ConnectorReturnCode.Success;

            // Activation codes are refused up front; any other license type is passed as a key to
            // kav addkey.
            if (license.Type == LicenseType.ACTIVATIONCODE)
                throw new ConnectorException("The Endpoint Security for MAC does not allow to activate itself with a activation code.");

            try
            {
                var info = new ProcessInfo(CommandLine, string.Format("addkey \"{0}\"", EscapeQuotes(license.Key))) { WorkingDirectory = Environment.EndpointSecurityPath };

                var result = new ProcessExecutor().Execute(info);
                if (result.Failed)
                    throw new ConnectorException(ReplaceBadWording(result.StandardOutput ?? string.Empty));

                return ConnectorReturnCode.Success;
            }
            catch (ConnectorException)
            {
                // Rethrown untouched so the tool's message is not wrapped twice; any other
                // exception is wrapped with the original kept as the inner exception.
                throw;
            }
            catch (Exception ex)
            {
                throw new ConnectorException(ex.Message, ex);
            }
        }

        public override ConnectorReturnCode DeleteLicense(SecurityProductLicense license)
        {
            throw new ConnectorException("The Endpoint Security for MAC does not allow to delete a license.");
        }

        public override IEnumerable<InfectedItem> GetStoredItems(StoredItemContainer container, int startAt, int count)
        {
            return Enumerable.Empty<InfectedItem>();
        }

        public override ConfigObject GetAppStatistics()
        {
            try
            {
                return base.GetAppStatistics();
            }
            catch (ConnectorException ex)
            {
                // Only the message is reworded; Code and SubCode are copied so callers still see
                // the base's classification.
                throw new ConnectorException(ReplaceBadWording(ex.Message), ex)
                    {
                        Code = ex.Code,
                        SubCode = ex.SubCode
                    };
            }
        }

        static string ReplaceBadWording(string message)
        {
            message = message ?? string.Empty;
            const string desired = "The 'KAV' command line is not available.";
            // A message containing the crash marker text is replaced entirely by the desired text;
            // anything else is returned unchanged, with null becoming empty.
            return (message.Contains("Crasssssssssshing... stop klif.")) ? desired : message;
        }

        static string EscapeQuotes(string value)
        {
            // Each double quote gets a backslash so the value stays inside the surrounding quotes;
            // null becomes empty.
            return (value ?? string.Empty).Replace("\"", "\\\"");
        }
    }
}
