/*
 * Declares a converter that turns a profile request and browser performance trace into a UI trace.
 */
using Profiler.Models;

namespace Profiler.UIConverters
{
    public interface ITraceConverter
    {
        UIProfileTrace Process(IProfileRequest trace, JSPerformanceTrace jsperf);
        void SetHotPathLevels(UIProfileTrace uiTrace, UIProfileTrace.UIFrame frame);
        string PathClass { get; set; }
    }
}
