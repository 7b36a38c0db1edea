using Microsoft.Windows.EventTracing;
using Microsoft.Windows.EventTracing.Events;
using System.Security.Principal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ExtractETLData
{
    /// <summary>
    /// Reads one trace file for a fixed set of providers; the provider map is shared with the
    /// caller, which reads the saved XML back from each GenericProviderConfig.
    /// </summary>
    internal class EventParser
    {
        private readonly Dictionary<Guid, GenericProviderConfig> _providers;
        private readonly string _etlFileName;
        private readonly LoggerHelper _mainLogger;
        private readonly string _metaDataFile;

        public EventParser(Dictionary<Guid, GenericProviderConfig> providers, string etlFileName, LoggerHelper mainLogger, string metaDataFile)
        {
            _providers = providers;
            _etlFileName = etlFileName;
            _mainLogger = mainLogger;
            _metaDataFile = metaDataFile;
        }

        /// <summary>
        /// Lost events make the first pass throw; only when allowLostEvents is set is the trace
        /// read a second time with lost events tolerated, otherwise nothing but the error is
        /// logged.
        /// </summary>
        public static void LogSummary(string etlFileName, LoggerHelper logger, bool allowLostEvents)
        {
            var results = string.Empty;
            try
            {
                results = GetSummaryEvents(etlFileName);
            }
            catch (TraceLostEventsException e)
            {
                if (allowLostEvents)
                {
                    logger.Information(ProcessLostEventsMessage(e));
                    logger.Information("Reprocessing with lost events...");
                    results = GetSummaryEvents(etlFileName,true);
                }
                else
                {
                    logger.Error(ProcessLostEventsMessage(e));
                }
            }

            // Stays empty when lost events were refused, so no summary is logged after the error.
            if (!string.IsNullOrEmpty(results))
            {
                logger.Information(results);
            }
        }

        // Helper class to summarize the ETL file's contents
        private class SummaryData
        {
            /// <summary>
            /// The first event of a provider creates this entry, so the count starts at one rather
            /// than zero.
            /// </summary>
            public SummaryData(string name)
            {
                ProviderName = name;
                Count = 1;
                Events = new Dictionary<int, IReadOnlyList<string>>();
            }

            public string ProviderName { get; init; }
            public int Count { get; set; }
            public Dictionary<int, IReadOnlyList<string>> Events { get; }

            public void AddEventData(int id, IReadOnlyList<string> data)
            {
                // The first field list seen for an event ID wins; later events with the same ID
                // never replace it, except where the stored list was null.
                if (!Events.TryGetValue(id, out IReadOnlyList<string> value) || value == null)
                {
                    // An empty array is stored for a null list so that string.Join later sees no
                    // names instead of a null.
                    Events[id] = data ?? Array.Empty<string>();
                }
            }
        }

        // Returns a string listing out what an event trace contains - this can be used to generate a GenericEvent list
        // Use if you aren't sure what might be in an ETL file and are having issues with the code failing when processing the event data
        private static string GetSummaryEvents(string etlFileName, bool allowLostEvents = false)
        {
            // Load the ETW event trace, focusing on generic events
            TraceProcessorSettings settings = new()
            {
                AllowLostEvents = allowLostEvents
            };
            using ITraceProcessor trace = TraceProcessor.Create(etlFileName, settings);
            // No provider filter here, so every event in the trace is counted, unlike ParseEvents.
            IPendingResult<IGenericEventDataSource> pendingGenericEvents = trace.UseGenericEvents();
            // Metadata, like the events, must be asked for before Process runs.
            Microsoft.Windows.EventTracing.Metadata.ITraceMetadata2 pendingMetaData = trace.UseMetadata2();
            // Process must run before the pending results are read; a lost-events failure is
            // thrown from here.
            trace.Process();

            var results = $"{etlFileName}\n";

            try
            {
                // A metadata failure is written into the summary text instead of aborting it, so
                // the event list is still produced.
                results += $"{Metadata.ToString(pendingMetaData, DataFormat.Console)}";
            }
            catch (Exception e)
            {
                results += $"[ERROR] unable to process metadata: {e.Message}\n";
            }

            results += $"\nContains the following events:\n";

            // Access the event data collected from the trace file
            IGenericEventDataSource events = pendingGenericEvents.Result;

            Dictionary<Guid, SummaryData> summary = new();

            // Iterate over all events, extracting each relevant event
            for (int i = 0; i < events.Events.Count; i++)
            {
                // Grab the next event record
                IGenericEvent data = events.Events[i];
                // Keyed by provider GUID, so two providers sharing a name stay as separate lines.
                if (summary.TryGetValue(data.ProviderId, out SummaryData value) && value != null)
                {
                    // Provider already tracked - add count and whether there is a new event
                    value.AddEventData(data.Id, data.Fields?.Keys);
                    // The count is raised here only because the new-provider branch already starts
                    // at one.
                    value.Count++;
                }
                else
                {
                    // New provider - create struct instance
                    summary[data.ProviderId] = new SummaryData(data.ProviderName);
                    summary[data.ProviderId].AddEventData(data.Id, data.Fields?.Keys);
                }
            }

            // Print out the summary data in a readable format
            foreach (var providers in summary.Keys)
            {
                // Triple braces print the GUID inside literal braces, for example "{1418ef04-...}
                // Name: 12".
                results += $"{{{providers}}} {summary[providers].ProviderName}: {summary[providers].Count}";
                foreach (KeyValuePair<int, IReadOnlyList<string>> eventIds in summary[providers].Events)
                {
                    // Each event ID is followed by its field names, one per tab-indented line.
                    results += $"\n\tEvent Id: {eventIds.Key}\n\t\t{string.Join("\n\t\t", eventIds.Value)}";
                }
                results += "\n";
            }
            results += $"Total Events Found: {events.Events.Count}\n";

            return results;
        }

        private static string ProcessLostEventsMessage(TraceLostEventsException exception)
        {
            // Strips the sentence about the setting from the library message, since the tool
            // reports that itself; a null or empty message falls back to a fixed text.
            return !string.IsNullOrEmpty(exception?.Message) ? exception.Message.Replace("and AllowLostEvents was not specified.","").Trim() : "Lost events detected.";
        }

        // Process the event trace, extracting events as defined in the provider's XML file
        public List<string> Parse(bool allowLostEvents)
        {
            // Only ever holds an error record when lost events were refused; the extracted events
            // themselves go to each provider config, not into this list.
            List<string> events = new List<string>();

            try
            {
                ParseEvents();
            }
            catch (TraceLostEventsException e)
            {
                // if told to allow lost events parse fail - otherwise log the error
                if (allowLostEvents)
                {
                    _mainLogger.Information(ProcessLostEventsMessage(e));
                    _mainLogger.Information("Reprocessing with lost events...");
                    // A second failure here is not caught and reaches the caller.
                    ParseEvents(true);
                }
                else
                {
                    var lostEventError = ProcessLostEventsMessage(e);
                    _mainLogger.Error(lostEventError);
                    // The error is also returned in XML form so the output still shows why no
                    // events were extracted.
                    events.Add($"<Error>{lostEventError}</Error>");
                }
            }

            return events;
        }

        // Process and store the events that we are interested in from the saved in-memory collection
        public void ParseEvents(bool allowLostEvents = false)
        {
            // Load the ETW event trace, focusing on generic events
            TraceProcessorSettings settings = new()
            {
                AllowLostEvents = allowLostEvents
            };
            using ITraceProcessor trace = TraceProcessor.Create(_etlFileName, settings);
            // Only the configured providers are requested, which limits what the library gathers.
            IPendingResult<IGenericEventDataSource> pendingGenericEvents = trace.UseGenericEvents(_providers.Keys.ToArray());
            // Metadata is requested only when an output file was named, because it must be asked
            // for before Process runs.
            Microsoft.Windows.EventTracing.Metadata.ITraceMetadata2 pendingMetaData = null;
            if (_metaDataFile != null)
            {
                pendingMetaData = trace.UseMetadata2();
            }

            trace.Process();

            // If we requested metadata, write it out to a file
            WriteMetadataToFile(pendingMetaData);

            // Access the event data collected from the trace file
            IGenericEventDataSource events = pendingGenericEvents.Result;

            // Iterate over all events, extracting each relevant event
            for (int i = 0; i < events.Events.Count; i++)
            {
                // Grab the next event record
                IGenericEvent data = events.Events[i];
                // Repeats the provider filter so that an event from an unconfigured provider never
                // reaches the dictionary lookup.
                if (data == null || !_providers.ContainsKey(data.ProviderId))
                {
                    continue;
                }
                GenericProviderConfig provider = _providers[data.ProviderId];
                // A provider value of null in the map is skipped instead of throwing.
                if (provider == null || !provider.IsRequestedEvent(data.Id))
                {
                    // skip this one
                    continue;
                }

                // Save off the event
                provider.SaveEvent(EventToXml(data));
            }
        }

        // If requested, write out event trace metadata to a file using JSON format
        private void WriteMetadataToFile(Microsoft.Windows.EventTracing.Metadata.ITraceMetadata2 metadata)
        {
            // Does nothing unless both a file name and metadata exist; write errors are logged
            // rather than thrown, so event extraction carries on.
            if (metadata != null && _metaDataFile != null)
            {
                try
                {
                    string json = Metadata.ToString(metadata,DataFormat.JSON);
                    // StreamWriter overwrites an existing file.
                    using (var writer = new System.IO.StreamWriter(_metaDataFile))
                    {
                        writer.Write(json);
                    }
                }
                catch (Exception e)
                {
                    _mainLogger.Error("Error writing metadata file: " + e.Message);
                }
            }
        }

        // Create an XML of the even that is similar to the saved in-line events - hopefully similar enough to be able to leverage existing scripts
        private static string EventToXml(IGenericEvent data)
        {
            // Builds the record in the same layout as Windows event-log XML: a System header, then
            // one Data element per field.
            var xml = "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'>";
            // Create the system node
            xml += "<System>";
            // The provider name goes in as given, without escaping, unlike field values, which
            // pass through FormatXml.
            xml += $"<Provider Name='{data.ProviderName}' Guid='{{{data.ProviderId}}}'/>";
            xml += $"<EventID>{data.Id}</EventID>";
            xml += $"<Version>{data.Version}</Version>";
            xml += $"<Level>{data.Level}</Level>";
            xml += $"<Task>{data.Task}</Task>";
            xml += $"<Opcode>{data.Opcode}</Opcode>";
            // Keywords are printed as hex with a 0x prefix, as in event-log XML, e.g.
            // 0x8000000000000000.
            xml += $"<Keywords>0x{data.Keyword:X}</Keywords>";
            // The round-trip "O" format keeps full sub-second precision in UTC.
            xml += $"<TimeCreated SystemTime='{data.Timestamp.DateTimeOffset.UtcDateTime.ToString("O")}'/>";
            xml += $"<Correlation ActivityID='{{{data.ActivityId}}}'/>";
            xml += $"<Execution ProcessID='{data.ProcessId}' ThreadID='{data.ThreadId}'/>";
            xml += $"<Channel>{data.Channel}</Channel>";
            // Events with no user SID get an empty Security element, so the header always has the
            // same set of elements.
            if (data.UserSecurityIdentifier != null)
            {
                xml += $"<Security UserID='{data.UserSecurityIdentifier}'/>";
            }
            else
            {
                xml += "<Security/>";
            }
            xml += "</System>";

            // Create the event data node
            xml += "<EventData>";

            if (data.Fields != null)
            {
                // Add each item within the event
                foreach (IGenericEventField field in data.Fields)
                {
                    xml += GenericFieldToXml(field);
                }
            }
            xml += "</EventData>";

            xml += "</Event>";
            return xml;
        }

        /// <summary>
        /// Each typed accessor is matched to its field type; list types become one comma-joined
        /// Data element.
        /// </summary>
        private static string GenericFieldToXml(IGenericEventField value)
        {
            // Convert the event data to XML, based on type
            var key = value.Name;
            switch (value.Type)
            {
                case GenericEventFieldType.Address:
                    return GenericValueToXml(key, value.AsAddress);
                case GenericEventFieldType.AddressList:
                    return GenericListToXml(key, value.AsAddressList);
                case GenericEventFieldType.Binary:
                    return BinaryValueToXml(key, value.AsBinary);
                case GenericEventFieldType.BinaryList:
                    return BinaryListToXml(key, value.AsBinaryList);
                case GenericEventFieldType.Boolean:
                    return GenericValueToXml(key, value.AsBoolean);
                case GenericEventFieldType.BooleanList:
                    return GenericListToXml(key, value.AsBooleanList);
                case GenericEventFieldType.Byte:
                    return GenericValueToXml(key, value.AsByte);
                case GenericEventFieldType.ByteList:
                    return GenericListToXml(key, value.AsByteList);
                case GenericEventFieldType.Char:
                    return GenericValueToXml(key, value.AsChar);
                case GenericEventFieldType.CharList:
                    return GenericListToXml(key, value.AsCharList);
                case GenericEventFieldType.DateTime:
                    return GenericValueToXml(key, value.AsDateTime);
                case GenericEventFieldType.DateTimeList:
                    return GenericListToXml(key, value.AsDateTimeList);
                case GenericEventFieldType.Double:
                    return GenericValueToXml(key, value.AsDouble);
                case GenericEventFieldType.DoubleList:
                    return GenericListToXml(key, value.AsDoubleList);
                case GenericEventFieldType.Guid:
                    return GuidValueToXml(key, value.AsGuid);
                case GenericEventFieldType.GuidList:
                    return GuidListToXml(key, value.AsGuidList);
                case GenericEventFieldType.Int16:
                    return GenericValueToXml(key, value.AsInt16);
                case GenericEventFieldType.Int16List:
                    return GenericListToXml(key, value.AsInt16List);
                case GenericEventFieldType.Int32:
                    return GenericValueToXml(key, value.AsInt32);
                case GenericEventFieldType.Int32List:
                    return GenericListToXml(key, value.AsInt32List);
                case GenericEventFieldType.Int64:
                    return GenericValueToXml(key, value.AsInt64);
                case GenericEventFieldType.Int64List:
                    return GenericListToXml(key, value.AsInt64List);
                case GenericEventFieldType.IPAddress:
                    return GenericValueToXml(key, value.AsIPAddress);
                case GenericEventFieldType.IPAddressList:
                    return GenericListToXml(key, value.AsIPAddressList);
                case GenericEventFieldType.SByte:
                    return GenericValueToXml(key, value.AsSByte);
                case GenericEventFieldType.SByteList:
                    return GenericListToXml(key, value.AsSByteList);
                case GenericEventFieldType.SecurityIdentifier:
                    return GenericValueToXml(key, value.AsSecurityIdentifier);
                case GenericEventFieldType.SecurityIdentifierList:
                    return GenericListToXml(key, value.AsSecurityIdentifierList);
                case GenericEventFieldType.Single:
                    return GenericValueToXml(key, value.AsSingle);
                case GenericEventFieldType.SingleList:
                    return GenericListToXml(key, value.AsSingleList);
                case GenericEventFieldType.SocketAddress:
                    return GenericValueToXml(key, value.AsSocketAddress);
                case GenericEventFieldType.String:
                    return GenericValueToXml(key, value.AsString);
                case GenericEventFieldType.StringList:
                    return GenericListToXml(key, value.AsStringList);
                case GenericEventFieldType.Structure:
                    // Structure values are written through the list helper, so their members come
                    // out comma-joined.
                    return GenericListToXml(key, value.AsStructure);
                case GenericEventFieldType.TimeSpan:
                    return GenericValueToXml(key, value.AsTimeSpan);
                case GenericEventFieldType.TimeSpanList:
                    return GenericListToXml(key, value.AsTimeSpanList);
                case GenericEventFieldType.UInt16:
                    return GenericValueToXml(key, value.AsUInt16);
                case GenericEventFieldType.UInt16List:
                    return GenericListToXml(key, value.AsUInt16List);
                case GenericEventFieldType.UInt32:
                    return GenericValueToXml(key, value.AsUInt32);
                case GenericEventFieldType.UInt32List:
                    return GenericListToXml(key, value.AsUInt32List);
                case GenericEventFieldType.UInt64:
                    return GenericValueToXml(key, value.AsUInt64);
                case GenericEventFieldType.UInt64List:
                    return GenericListToXml(key, value.AsUInt64List);
                default:
                    // For an unlisted type the field object itself is formatted, giving whatever
                    // its ToString returns.
                    return GenericValueToXml(key, value);
            }
        }

        // Helper to convert byte data to a binary string
        private static string ToBinaryString(IReadOnlyList<byte> bytes)
        {
            // Each byte is written as its eight base 2 digits, so byte values 5 and 1 give
            // "0000010100000001", and the bytes can be read back.
            var value = "";
            foreach (var data in bytes)
            {
                value += Convert.ToString(data, 2).PadLeft(8, '0');
            }

            return value;
        }

        // Helpers to create XML string data based on the event type

        private static string BinaryListToXml(string key, IReadOnlyList<IReadOnlyList<byte>> value)
        {
            List<string> values = new();
            foreach (var bytes in value)
            {
                values.Add(ToBinaryString(bytes));
            }

            return GenericListToXml(key, values);
        }

        private static string BinaryValueToXml(string key, IReadOnlyList<byte> value)
        {
            // Event ETW data doesn't have an XML format for binary data types, converting to binary string
            return $"<Data Name='{key}'>{ToBinaryString(value)}</Data>";
        }

        /// <summary>
        /// Guids are wrapped in braces to match how the Provider element prints its GUID.
        /// </summary>
        private static string GuidValueToXml(string key, Guid value)
        {
            return $"<Data Name='{key}'>{{{value}}}</Data>";
        }

        private static string GuidListToXml(string key, IReadOnlyList<Guid> value)
        {
            List<string> values = new();
            foreach (var data in value)
            {
                values.Add($"{{{data}}}");
            }

            return GenericListToXml(key, values);
        }

        private static string GenericValueToXml<T>(string key, T value)
        {
            return $"<Data Name='{key}'>{FormatXml(value)}</Data>";
        }

        private static string GenericListToXml<T>(string key, IReadOnlyList<T> value)
        {
            // A null list gives an empty Data element instead of throwing.
            return $"<Data Name='{key}'>{string.Join(",", (value ?? Array.Empty<T>()).Select(item => FormatXml(item)))}</Data>";
        }

        // ToString() data that contains characters that could cause issues in XML - reformat as needed
        private static string FormatXml<T>(T value)
        {
            // Ampersand must be replaced first; doing it later would turn the entities added by
            // the other replacements into "&amp;lt;" and the like.
            string formattedValue = $"{value}";
            // Escape the following characters
            formattedValue = formattedValue.Replace("&", "&amp;");
            formattedValue = formattedValue.Replace("<", "&lt;");
            formattedValue = formattedValue.Replace(">", "&gt;");
            formattedValue = formattedValue.Replace("\"", "&quot;");
            formattedValue = formattedValue.Replace("'", "&apos;");
            return formattedValue;
        }
    }
}
