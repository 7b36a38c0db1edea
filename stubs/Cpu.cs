// Stand-in for the Windows trace-processing library's CPU scheduling data, read from a JSON trace
// (see TraceProcessor.cs and README.md); only the members that ExtractETLData calls.
using Microsoft.Windows.EventTracing.Processes;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Microsoft.Windows.EventTracing.Cpu
{
    public interface ICpuSchedulingDataSource
    {
        IReadOnlyList<ICpuTimeSlice> CpuTimeSlices { get; }
    }

    public interface ICpuTimeSlice
    {
        // The same object that the trace's Processes list holds under that id.
        IProcess Process { get; }
        TraceDuration Duration { get; }
        CpuThreadSwitchIn SwitchIn { get; }
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum QualityOfServiceLevel
    {
        Important, Medium, Unimportant, Utility, EcoQoS, Media, Deadline
    }

    /// <summary>
    /// The thread as it was switched in; ThreadQualityOfService is null when the trace has no level.
    /// </summary>
    public readonly struct CpuThreadSwitchIn
    {
        public CpuThreadSwitchIn(QualityOfServiceLevel? threadQualityOfService)
        {
            ThreadQualityOfService = threadQualityOfService;
        }

        public QualityOfServiceLevel? ThreadQualityOfService { get; }
    }

    internal class CpuTimeSlice : ICpuTimeSlice
    {
        public int ProcessId { get; init; }
        public double DurationMs { get; init; }
        public QualityOfServiceLevel? ThreadQualityOfService { get; init; }

        [JsonIgnore]
        public IProcess Process { get; set; }
        public TraceDuration Duration => new(TimeSpan.FromMilliseconds(DurationMs));
        public CpuThreadSwitchIn SwitchIn => new(ThreadQualityOfService);
    }
}
