// Stand-in for the AlveNix CAG agent core: the agent's process, VNC, main loop and settings.
using System;
using System.IO;

namespace AlveNix.Cag.Core.Agent
{
    public interface ISetupVnc
    {
        void Setup();
        void GetVncDriverStatus(out bool exists, out bool active);
        void StopVnc();
    }

    public class ProcessInfoData
    {
        public ProcessInfoData(int id, string name, string fileName)
        {
            Id = id;
            Name = name;
            FileName = fileName;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public string FileName { get; private set; }
    }

    public static class MainLoop
    {
        public static void Queue(Action action)
        {
            action();
        }
    }

    public static class Environment
    {
        /// <summary>
        /// The endpoint security folder: the setting CAG_ENDPOINT_SECURITY_PATH, else one under the temporary folder.
        /// </summary>
        public static string EndpointSecurityPath
        {
            get
            {
                return System.Environment.GetEnvironmentVariable("CAG_ENDPOINT_SECURITY_PATH")
                    ?? Path.Combine(Path.GetTempPath(), "AlveNix", "EndpointSecurity");
            }
        }
    }
}

namespace AlveNix.Cag.Core.Exceptions
{
    public class CagException : Exception
    {
        public CagException()
        {
        }

        public CagException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }
}

namespace AlveNix.Cag.Core
{
    public enum ControlConnectionContextKeys
    {
        IsModuleInstalling,
        UseControlServer,
        IsUninstallationFinalStep
    }

    public class ControlConnectionContext
    {
        private readonly System.Collections.Generic.Dictionary<ControlConnectionContextKeys, object> _values =
            new System.Collections.Generic.Dictionary<ControlConnectionContextKeys, object>();

        public static readonly ControlConnectionContext Instance = new ControlConnectionContext();

        public object this[ControlConnectionContextKeys key]
        {
            get { lock (_values) return _values[key]; }
            set { lock (_values) _values[key] = value; }
        }

        public bool TryGetValue<T>(ControlConnectionContextKeys key, out T value)
        {
            lock (_values)
            {
                object stored;
                if (_values.TryGetValue(key, out stored) && stored is T)
                {
                    value = (T)stored;
                    return true;
                }
            }
            value = default(T);
            return false;
        }
    }
}
