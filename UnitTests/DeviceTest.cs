using System;
using System.IO;
using Mono.Unix.Native;
using Xunit;

// The tests share one device (CAG_ROOT and its state files), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnitTests
{
    /// <summary>
    /// Base of the tests that run the Mac classes: points CAG_ROOT at stubs/macos, so the Mac's commands
    /// run as their stand-ins, and writes the device's state files under CAG_ROOT/device.
    /// </summary>
    public abstract class DeviceTest
    {
        /// <summary>
        /// Four levels up from the build output folder is the repository root.
        /// </summary>
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public static readonly string CagRoot = Path.Combine(RepoRoot, "stubs", "macos");

        static DeviceTest()
        {
            // The static constructor runs before any derived test is created, so CAG_ROOT is set
            // before the Mac classes map their paths.
            Environment.SetEnvironmentVariable("CAG_ROOT", CagRoot);
        }

        protected static string DevicePath(string name)
        {
            return Path.Combine(CagRoot, "device", name);
        }

        /// <summary>
        /// The file's permission bits, set-user-ID and the like included.
        /// </summary>
        protected static FilePermissions Mode(string path)
        {
            Syscall.stat(path, out var stat);
            // The ALLPERMS mask drops the file-type bits of st_mode.
            return stat.st_mode & FilePermissions.ALLPERMS;
        }

        protected static void WriteDevice(string name, string content)
        {
            // The device folder may not exist yet on a fresh checkout.
            Directory.CreateDirectory(Path.GetDirectoryName(DevicePath(name)));
            File.WriteAllText(DevicePath(name), content);
        }
    }
}
