// Stand-in for the AlveNix CAG agent core: small helpers the plug-in calls.
using System;
using System.IO;
using System.Text;

namespace AlveNix.Cag.Core.Util
{
    public static class FileUtil
    {
        public static void SilentDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        public static void SafeDelete(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    public static class UnixDateTime
    {
        public static DateTime Convert(long seconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }
    }

    public static class StringExtensions
    {
        public static bool Contains(this string value, string part, StringComparison comparison)
        {
            return value.IndexOf(part, comparison) >= 0;
        }

        public static StringBuilder AppendFormatLine(this StringBuilder builder, string format, params object[] args)
        {
            return builder.AppendFormat(format, args).AppendLine();
        }
    }
}
