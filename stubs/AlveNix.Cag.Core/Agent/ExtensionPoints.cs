// Stand-in for the AlveNix CAG agent core: the extension points a platform plug-in fills.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;

namespace AlveNix.Cag.Core.Agent.ExtensionPoints
{
    public enum ShutdownOption
    {
        Normal,
        Force
    }

    public interface IDeviceInfo
    {
        bool IsServerOS { get; }
        TimeSpan LastReboot { get; }
        bool USBMassStoragePluggedIn();
        bool KBInstalled(string kb);
    }

    public interface IDeviceShutdown
    {
        bool CanShutdownDevice { get; }
        bool CanRestartDevice { get; }
        bool CanLogoffDevice { get; }
        bool ShutdownDevice(ShutdownOption option);
        bool RestartDevice(ShutdownOption option);
        bool LogoffDevice(ShutdownOption option);
    }

    public abstract class BaseNicFilter
    {
        protected abstract byte[][] PhysicalAddresses();

        /// <summary>
        /// The machine's interfaces whose address is one of the platform's physical addresses.
        /// </summary>
        public IList<NetworkInterface> PhysicalInterfaces()
        {
            var physical = PhysicalAddresses();
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => physical.Any(a => a.SequenceEqual(n.GetPhysicalAddress().GetAddressBytes())))
                .ToList();
        }
    }

    public interface IProcess
    {
        Process GetCredentialSupport();
        void KillChildren(int processId);
        IEnumerable<ProcessInfoData> GetAllProcesses();
        uint GetParentProcessId(int processId);
        string GetOwner(Process process);
    }

    public interface ICagProcess
    {
        void Starting();
        void Stopping();
        void StopService();
        void UserChanged(string userName);
    }

    public interface IExecuteFilePermision
    {
        void Execute(string filePath);
    }

    public interface IFileSystemInfoHelper
    {
        Tuple<long, string> GetFileOwner(string fname);
    }

    public interface IFileTransferFileNameValidator
    {
        bool ValidateFileName(string afname);
        string SuggestFileRename(string afname);
    }

    public interface IAudit
    {
    }
}

namespace AlveNix.Cag.Core.Agent.Networking
{
    public class ArpEntry
    {
        public System.Net.IPAddress Address { get; set; }
        public string MacAddress { get; set; }
    }

    public interface IArpTable
    {
        IList<ArpEntry> GetEntries();
    }
}
