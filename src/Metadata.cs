/*
 * Gathers trace-wide values from an ITraceMetadata2 into a sorted map of strings and renders it
 * either as indented JSON or as tab-indented "key: value" lines. ToString builds a fresh Metadata
 * for each call, so nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using Microsoft.Windows.EventTracing.Metadata;

namespace ExtractETLData
{
    class Metadata
    {
        /// <summary>
        /// Sorted by key, so both output formats list the fields in the same order, not in the
        /// order they were added.
        /// </summary>
        public readonly ImmutableSortedDictionary<string, string> Fields;

        public Metadata(ITraceMetadata2 metadata)
        {
            // Add throws on a repeated key, so each key below must stay unique.
            var list = new Dictionary<string, string>();
            list.Add("StartTime",metadata.StartTime.ToUniversalTime().ToString("u"));
            list.Add("StopTime", metadata.StopTime.ToUniversalTime().ToString("u"));
            list.Add("TraceFile", Path.GetFileName(metadata.TracePath));
            // A missing reference timestamp becomes an empty string, so this key is always
            // present.
            list.Add("ReferenceTimestampValue", metadata.ReferenceTimestampValue?.ToString() ?? "");
            list.Add("ProcessorUsageTimerFrequency", $"{metadata.ProcessorUsageTimerFrequency}");
            list.Add("ProcessorSpeed", $"{metadata.ProcessorSpeed}");
            list.Add("ProcessorCount", $"{metadata.ProcessorCount}");
            list.Add("PerformanceCounterFrequency", $"{metadata.PerformanceCounterFrequency}");
            list.Add("OSVersion", $"{metadata.OSVersion}");
            list.Add("LostEventCount", $"{metadata.LostEventCount}");
            list.Add("LostBufferCount", $"{metadata.LostBufferCount}");
            // The three optional values below are added only when present, so their keys are
            // absent from the output otherwise.
            if (metadata.LastEventTime.HasValue)
            {
                list.Add("LastEventTime", $"{metadata.LastEventTime.DateTimeOffset.ToUniversalTime().ToString("u")}");
            }
            list.Add("KernelEventVersion", $"{metadata.KernelEventVersion}");
            list.Add("Is32Bit", $"{metadata.Is32Bit}");
            if (metadata.FirstAnalyzerDisplayedEventTime.HasValue)
            {
                list.Add("FirstAnalyzerDisplayedEventTime", $"{metadata.FirstAnalyzerDisplayedEventTime.DateTimeOffset.ToUniversalTime().ToString("u")}");
            }
            list.Add("ClockType", $"{metadata.ClockType}");
            if (metadata.AnalyzerDisplayedDuration.HasValue)
            {
                // Written as total milliseconds with a suffix, so a 1.5 second duration gives
                // "1500ms".
                list.Add("AnalyzerDisplayedDuration", $"{metadata.AnalyzerDisplayedDuration.TimeSpan.TotalMilliseconds}ms");
            }

            Fields = list.ToImmutableSortedDictionary();
        }

        public static string ToString(ITraceMetadata2 metadata, DataFormat format)
        {
            Metadata data = new(metadata);
            switch (format)
            {
                case DataFormat.JSON:
                    return JsonSerializer.Serialize(data.Fields, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });
                case DataFormat.Console:
                    string value = "";
                    foreach (var metadataField in data.Fields)
                    {
                        value += $"\t{metadataField.Key}: {metadataField.Value}\n";
                    }
                    return value;
                // An unknown format yields an empty string rather than an exception.
                default:
                    break; // fall through for unknown request formats
            }
            return "";
        }
    }
}
