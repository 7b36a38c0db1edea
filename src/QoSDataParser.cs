/*
 * Measures, for each process in an ETL trace, how much CPU time its threads ran at each
 * quality-of-service level, and exports the totals and shares as CSV. ParseQoSData registers the
 * CPU scheduling source, processes the trace once and passes every CPU time slice to
 * ParseETLQoSList. That method groups slices by process, sums durations per level, stores one
 * QoSProcessData per process and sorts them by total CPU time. WriteQoSProcessDataListToCsvFile
 * formats that shared list, so it has rows only after a parse. Process identity comes from
 * ProcessDataParser.GetProcess.
 */
using Microsoft.Windows.EventTracing;
using Microsoft.Windows.EventTracing.Cpu;
using Microsoft.Windows.EventTracing.Processes;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using static ExtractETLData.ProcessDataParser;

namespace ExtractETLData
{
    class QoSDataParser
    {
        /// <summary>
        /// One entry per process that had CPU time slices, filled by ParseETLQoSList and read by
        /// the CSV writer; ParseQoSData returns this same list instance.
        /// </summary>
        List<QoSProcessData> ETLQoSProcessDataList { get; set; }
        string ETLFileName { get; set; }
        LoggerHelper Logger { get; set; }
        public QoSDataParser(string etlFileName, LoggerHelper mainLogger)
        {
            ETLQoSProcessDataList = new List<QoSProcessData>();
            ETLFileName = etlFileName;
            Logger = mainLogger;
        }
        public List<QoSProcessData> ParseQoSData()
        {
            TraceProcessorSettings settings = new TraceProcessorSettings
            {
                AllowLostEvents = true,
                AllowTimeInversion = true
            };

            Logger.Information($"Analyzing ETL file for QoS Levels...");

            using (ITraceProcessor trace = TraceProcessor.Create(ETLFileName, settings))
            {
                IPendingResult<ICpuSchedulingDataSource> pendingCpuSchedulingResult = trace.UseCpuSchedulingData();

                Logger.Information($"Collecting QoS Level data from ETL file...");

                trace.Process();


                Logger.Information($"Parsing QoS Level data from ETL file...");

                // Results are read only after trace.Process has run, since the pending result has
                // no value before that pass.
                ParseETLQoSList(pendingCpuSchedulingResult.Result.CpuTimeSlices);

                Logger.Information($"Collected QoS Level data from trace...");

                return ETLQoSProcessDataList;
            }
        }

        public void ParseETLQoSList(IReadOnlyList<ICpuTimeSlice> CpuTimeSlices)
        {
            // Slices are keyed by their IProcess object, so each group holds all CPU time of one
            // process; a null key would still form a group and GetProcess turns it into a row with
            // PID 0.
            var cpuSlicesByProcess = CpuTimeSlices.GroupBy(m => m.Process);
            Logger.Information($"Processing QoS Level data for {cpuSlicesByProcess.Count()} processes...");
            // Cleared first, so a second parse gives each process one row.
            ETLQoSProcessDataList.Clear();
            foreach (var cpuSlice in cpuSlicesByProcess)
            {
                IProcess process = cpuSlice.Key;
                // The total counts every slice of the process, including slices whose thread had
                // no QoS level at switch-in.
                decimal totalMs = cpuSlice.Sum(m => m.Duration.TotalMilliseconds);
                // Each level sums only slices whose switched-in thread carried exactly that level,
                // so slices with no level appear in Total but in no bucket, and the level shares
                // can add up to less than one.
                decimal importantMs = cpuSlice.Where(m => m.SwitchIn.ThreadQualityOfService != null &&  m.SwitchIn.ThreadQualityOfService == QualityOfServiceLevel.Important).Sum(m => m.Duration.TotalMilliseconds);
                decimal mediumMs = cpuSlice.Where(m => m.SwitchIn.ThreadQualityOfService != null && m.SwitchIn.ThreadQualityOfService == QualityOfServiceLevel.Medium).Sum(m => m.Duration.TotalMilliseconds);
                decimal unimportantMs = cpuSlice.Where(m => m.SwitchIn.ThreadQualityOfService != null && m.SwitchIn.ThreadQualityOfService == QualityOfServiceLevel.Unimportant).Sum(m => m.Duration.TotalMilliseconds);
                decimal utilityMs = cpuSlice.Where(m => m.SwitchIn.ThreadQualityOfService != null && m.SwitchIn.ThreadQualityOfService == QualityOfServiceLevel.Utility).Sum(m => m.Duration.TotalMilliseconds);
                decimal ecoQoSMs = cpuSlice.Where(m => m.SwitchIn.ThreadQualityOfService != null && m.SwitchIn.ThreadQualityOfService == QualityOfServiceLevel.EcoQoS).Sum(m => m.Duration.TotalMilliseconds);
                decimal mediaMs = cpuSlice.Where(m => m.SwitchIn.ThreadQualityOfService != null && m.SwitchIn.ThreadQualityOfService == QualityOfServiceLevel.Media).Sum(m => m.Duration.TotalMilliseconds);
                decimal deadlineMs = cpuSlice.Where(m => m.SwitchIn.ThreadQualityOfService != null && m.SwitchIn.ThreadQualityOfService == QualityOfServiceLevel.Deadline).Sum(m => m.Duration.TotalMilliseconds);

                // The shares are fractions of Total, not percentages: 30 ms Important, 10 ms
                // Utility and 60 ms with no level give Total 100, ImportantPercent 0.3,
                // UtilityPercent 0.1. When Total is zero the whole QoSData is left at default, all
                // zeros, which avoids dividing by zero.
                QoSProcessData cpuQoSLevel = new QoSProcessData
                {
                    Process = GetProcess(process),
                    QoSLevels = totalMs > 0 ? new QoSData
                    {
                        Total = totalMs,
                        Important = importantMs,
                        ImportantPercent = importantMs / totalMs,
                        Medium = mediumMs,
                        MediumPercent = mediumMs / totalMs,
                        Unimportant = unimportantMs,
                        UnimportantPercent = unimportantMs / totalMs,
                        Utility = utilityMs,
                        UtilityPercent = utilityMs / totalMs,
                        EcoQoS = ecoQoSMs,
                        EcoQoSPercent = ecoQoSMs / totalMs,
                        Media = mediaMs,
                        MediaPercent = mediaMs / totalMs,
                        Deadline = deadlineMs,
                        DeadlinePercent = deadlineMs / totalMs
                    } : default(QoSData)

                };

                ETLQoSProcessDataList.Add(cpuQoSLevel);
            }
            // Sorts by Total descending by comparing p2 against p1, so totals of 50 ms and 200 ms
            // come out as 200, then 50.
            ETLQoSProcessDataList.Sort((p1, p2)=> 
            { 
                return p2.QoSLevels.Total.CompareTo(p1.QoSLevels.Total); 
            });

        }
        public void WriteQoSProcessDataListToCsvFile(string CsvProcessDataFileName)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"PID, Process, FullName, FriendlyName, Total, Important, Important_Percent, Medium, Medium_Percent, Unimportant, Unimportant_Percent, Utility, Utility_Percent, EcoQoS, EcoQoS_Percent, Media, Media_Percent, Deadline, Deadline_Percent");

            // Millisecond columns use G, while the share columns use G6, which keeps at most six
            // significant digits, so a share of one third is written as 0.333333. The invariant
            // culture keeps the decimal point a dot, which matters because commas separate the
            // fields.
            const string format = "{0:G},{1:G},{2:G},{3:G},{4:G},{5:G},{6:G6},{7:G},{8:G6},{9:G},{10:G6},{11:G},{12:G6},{13:G},{14:G6},{15:G},{16:G6},{17:G},{18:G6}";

            Logger.Information($"Parsing QoS process data for exporting...");

            foreach (QoSProcessData p in ETLQoSProcessDataList)
            {
                string str = string.Format(CultureInfo.InvariantCulture, format, 
                    p.Process.Id, p.Process.ImageName, p.Process.FullName, p.Process.FriendlyName,
                    p.QoSLevels.Total, p.QoSLevels.Important, p.QoSLevels.ImportantPercent, p.QoSLevels.Medium, p.QoSLevels.MediumPercent, p.QoSLevels.Unimportant, p.QoSLevels.UnimportantPercent, p.QoSLevels.Utility, p.QoSLevels.UtilityPercent, p.QoSLevels.EcoQoS, p.QoSLevels.EcoQoSPercent, p.QoSLevels.Media, p.QoSLevels.MediaPercent, p.QoSLevels.Deadline, p.QoSLevels.DeadlinePercent);
                sb.AppendLine(str);
            }

            Logger.Information($"Saving QoS Level data to CSV file...");

            CsvHelper csvHelper = new CsvHelper(CsvProcessDataFileName, Logger);
            csvHelper.WriteToCsvFile(sb);
        }
        /// <summary>
        /// Per-level CPU milliseconds plus each level's fraction of Total; every field stays zero
        /// for a process whose Total is zero.
        /// </summary>
        public struct QoSData
        {
            public decimal Total { get; set; }
            public decimal Important { get; set; }
            public decimal Medium { get; set; }
            public decimal Unimportant { get; set; }
            public decimal Utility { get; set; }
            public decimal EcoQoS { get; set; }
            public decimal Media { get; set; }
            public decimal Deadline { get; set; }
            public decimal ImportantPercent { get; set; }
            public decimal MediumPercent { get; set; }
            public decimal UnimportantPercent { get; set; }
            public decimal UtilityPercent { get; set; }
            public decimal EcoQoSPercent { get; set; }
            public decimal MediaPercent { get; set; }
            public decimal DeadlinePercent { get; set; }
        }

        /// <summary>
        /// Pairs the flat process description with its QoS breakdown, giving one CSV row per
        /// process.
        /// </summary>
        public struct QoSProcessData
        {
            public Process Process { get; set; }
            public QoSData QoSLevels { get; set; }
        }
    }
}
