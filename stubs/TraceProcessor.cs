// Stand-in for the Windows trace-processing library, which is not served here and needs Windows.
// It reads a trace written as JSON (see README.md); only the members that ExtractETLData calls.
using Microsoft.Windows.EventTracing.Cpu;
using Microsoft.Windows.EventTracing.Events;
using Microsoft.Windows.EventTracing.Metadata;
using Microsoft.Windows.EventTracing.Processes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Windows.EventTracing
{
    public class TraceProcessorSettings
    {
        public bool AllowLostEvents { get; set; }
        public bool AllowTimeInversion { get; set; }
    }

    public interface IPendingResult<out T>
    {
        T Result { get; }
    }

    public interface ITraceProcessor : IDisposable
    {
        IPendingResult<IGenericEventDataSource> UseGenericEvents();
        IPendingResult<IGenericEventDataSource> UseGenericEvents(Guid[] providerIds);
        ITraceMetadata2 UseMetadata2();
        IPendingResult<IProcessDataSource> UseProcesses();
        IPendingResult<ICpuSchedulingDataSource> UseCpuSchedulingData();
        void Process();
    }

    public class TraceLostEventsException : Exception
    {
        public TraceLostEventsException(int lostEventCount)
            : base($"The trace lost {lostEventCount} events and AllowLostEvents was not specified.") { }
    }

    public static class TraceProcessor
    {
        /// <summary>
        /// Reads the whole JSON trace at once; a missing file throws FileNotFoundException.
        /// </summary>
        public static ITraceProcessor Create(string path, TraceProcessorSettings settings)
        {
            var trace = JsonSerializer.Deserialize<TraceFile>(File.ReadAllText(path));
            trace.Metadata.TracePath = path;
            foreach (var process in trace.Processes)
            {
                process.Parent = trace.Processes.FirstOrDefault(p => p.Id == process.ParentId);
            }
            // Slices point at the same process objects that Processes lists, so they can be grouped by them.
            foreach (var slice in trace.CpuTimeSlices)
            {
                slice.Process = trace.Processes.FirstOrDefault(p => p.Id == slice.ProcessId);
            }
            return new JsonTraceProcessor(trace, settings);
        }
    }

    /// <summary>
    /// A point in trace time; HasValue is false when the trace left it out.
    /// </summary>
    [JsonConverter(typeof(TraceTimestampConverter))]
    public readonly struct TraceTimestamp
    {
        public TraceTimestamp(DateTimeOffset value)
        {
            HasValue = true;
            DateTimeOffset = value;
        }

        public bool HasValue { get; }
        public DateTimeOffset DateTimeOffset { get; }
    }

    /// <summary>
    /// A length of trace time, written in the JSON as milliseconds; HasValue is false when left out.
    /// </summary>
    [JsonConverter(typeof(TraceDurationConverter))]
    public readonly struct TraceDuration
    {
        public TraceDuration(TimeSpan value)
        {
            HasValue = true;
            TimeSpan = value;
        }

        public bool HasValue { get; }
        public TimeSpan TimeSpan { get; }
        public decimal TotalMilliseconds => (decimal)TimeSpan.TotalMilliseconds;
    }

    internal class TraceTimestampConverter : JsonConverter<TraceTimestamp>
    {
        public override TraceTimestamp Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => new(reader.GetDateTimeOffset());

        public override void Write(Utf8JsonWriter writer, TraceTimestamp value, JsonSerializerOptions options)
            => throw new NotSupportedException();
    }

    internal class TraceDurationConverter : JsonConverter<TraceDuration>
    {
        public override TraceDuration Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => new(TimeSpan.FromMilliseconds(reader.GetDouble()));

        public override void Write(Utf8JsonWriter writer, TraceDuration value, JsonSerializerOptions options)
            => throw new NotSupportedException();
    }

    // The JSON trace file as a whole.
    internal class TraceFile : IProcessDataSource, ICpuSchedulingDataSource
    {
        public TraceMetadata Metadata { get; init; } = new();
        public List<GenericEvent> Events { get; init; } = new();
        public List<TraceProcess> Processes { get; init; } = new();
        public List<CpuTimeSlice> CpuTimeSlices { get; init; } = new();

        IReadOnlyList<IProcess> IProcessDataSource.Processes => Processes;
        IReadOnlyList<ICpuTimeSlice> ICpuSchedulingDataSource.CpuTimeSlices => CpuTimeSlices;
    }

    internal class PendingResult<T> : IPendingResult<T>
    {
        private readonly Func<T> _source;
        private T _result;
        private bool _processed;

        public PendingResult(Func<T> source)
        {
            _source = source;
        }

        public T Result => _processed ? _result : throw new InvalidOperationException("The trace has not been processed yet.");

        public void Complete()
        {
            _result = _source();
            _processed = true;
        }
    }

    internal class JsonTraceProcessor : ITraceProcessor
    {
        private readonly TraceFile _trace;
        private readonly TraceProcessorSettings _settings;
        private readonly List<Action> _pending = new();
        private bool _processed;

        public JsonTraceProcessor(TraceFile trace, TraceProcessorSettings settings)
        {
            _trace = trace;
            _settings = settings;
        }

        // As in the real library, data sources must be asked for before Process runs.
        private void ThrowIfProcessed()
        {
            if (_processed)
            {
                throw new InvalidOperationException("Data sources must be requested before the trace is processed.");
            }
        }

        private PendingResult<T> Use<T>(Func<T> source)
        {
            ThrowIfProcessed();
            var result = new PendingResult<T>(source);
            _pending.Add(result.Complete);
            return result;
        }

        public IPendingResult<IGenericEventDataSource> UseGenericEvents()
            => Use<IGenericEventDataSource>(() => new GenericEventDataSource(_trace.Events));

        public IPendingResult<IGenericEventDataSource> UseGenericEvents(Guid[] providerIds)
            => Use<IGenericEventDataSource>(() => new GenericEventDataSource(_trace.Events.Where(e => providerIds.Contains(e.ProviderId)).ToList()));

        public ITraceMetadata2 UseMetadata2()
        {
            ThrowIfProcessed();
            return _trace.Metadata;
        }

        public IPendingResult<IProcessDataSource> UseProcesses() => Use<IProcessDataSource>(() => _trace);

        public IPendingResult<ICpuSchedulingDataSource> UseCpuSchedulingData() => Use<ICpuSchedulingDataSource>(() => _trace);

        public void Process()
        {
            if (_trace.Metadata.LostEventCount > 0 && !_settings.AllowLostEvents)
            {
                throw new TraceLostEventsException(_trace.Metadata.LostEventCount);
            }
            _pending.ForEach(complete => complete());
            _processed = true;
        }

        public void Dispose() { }
    }
}
