namespace MacAgent.SystemProfiler
{
    public interface IChassisTypeResolverService
    {
        /// <summary>
        /// The tests show that the first result is reused by later calls.
        /// </summary>
        string ResolveChassisType(string fallbackModelID = null);
    }
}
