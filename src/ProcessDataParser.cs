/*
 * Reads the processes recorded in an ETL trace through the TraceProcessor library and turns each
 * one into a flat Process record, sorted by PID, which can then be written as CSV through
 * CsvHelper. ParseProcessData opens the trace, registers the process source, runs one processing
 * pass and hands the results to ParseETLList, which fills the list that WriteProcessListToCsvFile
 * later reads. Because of that shared list, the CSV writer only has rows after a parse has run.
 * GetProcess is static and is also used by QoSDataParser to describe the process behind CPU time.
 */
using Microsoft.Windows.EventTracing;
using Microsoft.Windows.EventTracing.Processes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ExtractETLData
{
    class ProcessDataParser
    {
        /// <summary>
        /// Holds the parsed rows shared by the parse and export methods; the returned list is this
        /// same instance, so a later parse clears and refills what an earlier caller got back.
        /// </summary>
        List<Process> ETLProcessList { get; set; }
        string ETLFileName { get; set; }
        LoggerHelper Logger { get; set; }
        public ProcessDataParser(string etlFileName, LoggerHelper mainLogger)
        {
            ETLProcessList = new List<Process>();
            ETLFileName = etlFileName;
            Logger = mainLogger;
        }
        public List<Process> ParseProcessData()
        {
            TraceProcessorSettings settings = new TraceProcessorSettings
            {
                AllowLostEvents = true,
                AllowTimeInversion = true
            };

            Logger.Information($"Analyzing ETL file for process names...");

            // The trace is disposed when the block ends, after ParseETLList has already copied
            // everything it needs into plain Process values.
            using (ITraceProcessor trace = TraceProcessor.Create(ETLFileName, settings))
            {
                IPendingResult<IProcessDataSource> pendingProcessResult = trace.UseProcesses();

                Logger.Information($"Collecting process data from ETL file...");

                // The pending result only becomes readable after this single pass over the trace,
                // so Result must not be touched before Process runs.
                trace.Process();

                Logger.Information($"Parsing process data from ETL file...");

                ParseETLList(pendingProcessResult.Result.Processes);


                Logger.Information($"Completed collecting process data from trace...");

                return ETLProcessList;
            }
        }

        public void ParseETLList(IReadOnlyList<IProcess> Processes)
        {
            Logger.Information($"Processing data for {Processes.Count} processes...");
            // Cleared first, so a second parse lists each process once.
            ETLProcessList.Clear();
            foreach (IProcess processItem in Processes)
            {
                Process p = GetProcess(processItem);
                ETLProcessList.Add(p);
            }
            // Sorts ascending by PID, so processes with PIDs 120, 4 and 8 come out as 4, 8, 120.
            ETLProcessList.Sort((p1, p2) => { return p1.Id.CompareTo(p2.Id); });
        }
        public void WriteProcessListToCsvFile(string CsvProcessDataFileName)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"PID, Process, FullName, FriendlyName, CommandLine, ParentPID, ParentName");

            // Fields are joined with plain commas and no quoting, so a value that holds a comma
            // would add extra columns; GetProcess strips commas from the command line for that
            // reason.
            const string format = "{0:G},{1:G},{2:G},{3:G},{4:G},{5:G},{6:G}";

            Logger.Information($"Parsing process data for exporting...");

            foreach (Process p in ETLProcessList)
            {
                string str = string.Format(CultureInfo.InvariantCulture,format, p.Id, p.ImageName, p.FullName, p.FriendlyName, p.CommandLine, p.ParentId, p.ParentName);
                sb.AppendLine(str);
            }

            Logger.Information($"Saving process data to CSV file...");

            CsvHelper csvHelper = new CsvHelper(CsvProcessDataFileName, Logger);
            csvHelper.WriteToCsvFile(sb);
        }

        /// <summary>
        /// A null input yields default(Process): PID 0, parent PID 0 and null strings. Otherwise a
        /// missing parent or package becomes an empty string, and each comma in the command line
        /// becomes a space, so "a.exe -x,y" is stored as "a.exe -x y".
        /// </summary>
        public static Process GetProcess(IProcess? ProcessItem)
        {
            if (ProcessItem == null)
            {
                return default(Process);
            }

            string parentName = ProcessItem.Parent != null ? ProcessItem.Parent.ImageName : "";
            string commandLine = string.IsNullOrEmpty(ProcessItem.CommandLine) ? "" : ProcessItem.CommandLine.Replace(",", " ");
            string? fullName = ProcessItem.Package == null || string.IsNullOrEmpty(ProcessItem.Package.FullName) ? "" : ProcessItem.Package.FullName;
            string? friendlyName = ProcessItem.Package == null || string.IsNullOrEmpty(ProcessItem.Package.FriendlyName) ? "" : ProcessItem.Package.FriendlyName;

            Process p = new Process
            {
                Id = ProcessItem.Id,
                ImageName = ProcessItem.ImageName,
                FullName = fullName,
                FriendlyName = friendlyName,
                CommandLine = commandLine,
                ParentId = ProcessItem.ParentId,
                ParentName = parentName
            };
            return p;
        }
        public struct Process
        {
            public int Id { get; set; }
            public string ImageName { get; set; }
            public string FullName { get; set; }
            public string FriendlyName { get; set; }
            public string CommandLine { get; set; }
            public int ParentId { get; set; }
            public string ParentName { get; set; }
        }

    }
}
