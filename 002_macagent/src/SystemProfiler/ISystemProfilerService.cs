using MacAgent.Plist;

namespace MacAgent.SystemProfiler
{
    public interface ISystemProfilerService
    {
        /// <summary>
        /// dataType selects the profiler report; the result is its parsed plist.
        /// </summary>
        PlistPlistElement RunAndParse(string dataType);
    }
}
