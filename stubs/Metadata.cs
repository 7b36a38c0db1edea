// Stand-in for the Windows trace-processing library's trace metadata, read from a JSON trace
// (see TraceProcessor.cs and README.md); only the members that ExtractETLData calls.
using System;

namespace Microsoft.Windows.EventTracing.Metadata
{
    public interface ITraceMetadata2
    {
        DateTimeOffset StartTime { get; }
        DateTimeOffset StopTime { get; }
        string TracePath { get; }
        long? ReferenceTimestampValue { get; }
        long ProcessorUsageTimerFrequency { get; }
        long ProcessorSpeed { get; }
        int ProcessorCount { get; }
        long PerformanceCounterFrequency { get; }
        Version OSVersion { get; }
        int LostEventCount { get; }
        int LostBufferCount { get; }
        TraceTimestamp LastEventTime { get; }
        int KernelEventVersion { get; }
        bool Is32Bit { get; }
        TraceTimestamp FirstAnalyzerDisplayedEventTime { get; }
        string ClockType { get; }
        TraceDuration AnalyzerDisplayedDuration { get; }
    }

    internal class TraceMetadata : ITraceMetadata2
    {
        public DateTimeOffset StartTime { get; init; }
        public DateTimeOffset StopTime { get; init; }
        // The path the trace was opened from, not a member of the JSON.
        public string TracePath { get; set; }
        public long? ReferenceTimestampValue { get; init; }
        public long ProcessorUsageTimerFrequency { get; init; }
        public long ProcessorSpeed { get; init; }
        public int ProcessorCount { get; init; }
        public long PerformanceCounterFrequency { get; init; }
        public Version OSVersion { get; init; }
        public int LostEventCount { get; init; }
        public int LostBufferCount { get; init; }
        public TraceTimestamp LastEventTime { get; init; }
        public int KernelEventVersion { get; init; }
        public bool Is32Bit { get; init; }
        public TraceTimestamp FirstAnalyzerDisplayedEventTime { get; init; }
        public string ClockType { get; init; }
        public TraceDuration AnalyzerDisplayedDuration { get; init; }
    }
}
