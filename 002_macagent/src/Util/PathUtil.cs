/*
 * Derives app-bundle paths from the runtime's base directory and finds executables on the search
 * path by running which. The bundle paths step two levels up from the base directory and build the
 * Contents, Resources, MacOS and Info.plist paths from there. GetFullPath performs the lookup,
 * while TryGetFullPath and FindOnPath turn its result into a boolean and never throw.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace MacAgent.Util
{
    internal class PathUtil
    {
        /// <summary>
        /// The executing assembly directory.
        /// </summary>
        /// <value>The executing assembly directory.</value>
        public static String AppDir
        {
            get
            {
                // Goes two levels above the base directory. With a base of
                // /Apps/X.app/Contents/MacOS/, this yields /Apps/X.app once GetFullPath resolves
                // both .. parts.
                return Path.GetFullPath(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."), ".."));
            }
        }

        /// <summary>
        /// Gets the contents directory.
        /// </summary>
        /// <value>The contents directory.</value>
        public static String ContentsDirectory
        {
            get
            {
                return Path.Combine(AppDir, "Contents");
            }
        }

        /// <summary>
        /// Gets the resources dir.
        /// </summary>
        /// <value>The resources dir.</value>
        public static String ResourcesDir
        {
            get
            {
                return Path.Combine(ContentsDirectory, "Resources");
            }
        }

        /// <summary>
        /// Gets the MacOS dir.
        /// </summary>
        /// <value>The MacOS dir.</value>
        public static String MacOSDir
        {
            get
            {
                return Path.Combine(ContentsDirectory, "MacOS");
            }
        }

        /// <summary>
        /// Gets the mono bundle directory.
        /// </summary>
        /// <value>The mono bundle directory.</value>
        public static String MonoBundleDir
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }


        /// <summary>
        /// Gets the app info path.
        /// </summary>
        /// <value>The app info path.</value>
        public static String AppInfoPath
        {
            get
            {
                return Path.Combine(ContentsDirectory, "Info.plist");
            }
        }
      

      
        public static string GetFullPath(string filename)
        {
            // Null or empty names are rejected before any process is started.
            if (string.IsNullOrEmpty(filename))
                throw new ArgumentNullException("filename");

            var startInfo = new ProcessStartInfo("which", filename);
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = false;
            startInfo.RedirectStandardOutput = true;
            using (var p = Process.Start(startInfo)) 
            {
                if (p == null)
                    return string.Empty;

                // which gets ten seconds to finish. A nonzero exit code means the name was not
                // found.
                if (p.WaitForExit(10000))
                {
                    if (p.ExitCode != 0)
                        return string.Empty;

                    // Only the first output line is used, and it is returned only if a file exists
                    // at that path. Any other output yields an empty string.
                    var path = p.StandardOutput.ReadLine();
                    return File.Exists(path) ? path : string.Empty;
                }

                // On timeout, the process is killed and given one more second before the method
                // returns an empty string.
                p.Kill();
                p.WaitForExit(1000);                
            }

            return string.Empty;
        }


        public static bool TryGetFullPath(string filename, out string fullPath)
        {
            if (string.IsNullOrEmpty(filename))
            {
                fullPath = string.Empty;
                return false;
            }

            try
            {
                fullPath = GetFullPath(filename);
                // GetFullPath returns an empty string when the name is not found, so emptiness
                // maps to false. The catch turns any exception, including the argument check, into
                // false with an empty path.
                return !string.IsNullOrEmpty(fullPath);
            }
            catch
            {
                fullPath = string.Empty;
                return false;
            }
        }

        public static bool FindOnPath(string filename)
        {
            string fullPath;
            return TryGetFullPath(filename, out fullPath);
        }
    }
}
