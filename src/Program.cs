using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ExtractETLData
{
    /// <summary>
    /// Reads the command line, then runs each job asked for on the one trace file, in the order
    /// summary, provider events and metadata, processes, QoS.
    /// </summary>
    internal class Program
    {
        private static string Usage()
        {
            return "Usage: ExtractETLData -etl <trace file> [options]\n" +
                "\t-summary\t\t\t\tLog what the trace holds\n" +
                "\t-provider <name|GUID> <XML file> [<event IDs>|*]\n" +
                "\t\t\t\t\t\tWrite a provider's events as XML lines; event IDs comma separated, none or * for all; repeatable\n" +
                $"\t\t{KnownProviders.Help()}" +
                "\t-metadata <JSON file>\t\t\tWrite the trace's metadata as JSON\n" +
                "\t-processes <CSV file>\t\t\tWrite the trace's processes as CSV\n" +
                "\t-qos <CSV file>\t\t\t\tWrite each process's CPU time per QoS level as CSV\n" +
                "\t-allowlostevents\t\t\tRead a trace that lost events\n" +
                $"\t-log [<file>]\t\t\t\tLog to a file as well, by default {LoggerHelper.DefaultLogFileName}\n" +
                "\t-help\t\t\t\t\tShow this help\n";
        }

        public static async Task<int> Main(string[] args)
        {
            string etlFile = null, metadataFile = null, processesFile = null, qosFile = null, logFile = null;
            bool summary = false, allowLostEvents = false, log = false;
            var providerArgs = new List<(string Provider, string FileName, string Events)>();
            string error = null;

            // An option's value is the next argument, unless that is another option.
            string NextValue(ref int i) => i + 1 < args.Length && !args[i + 1].StartsWith('-') ? args[++i] : null;
            string RequiredValue(ref int i)
            {
                var value = NextValue(ref i);
                if (value == null)
                {
                    error ??= $"Missing value for {args[i]}";
                }
                return value;
            }

            for (int i = 0; i < args.Length && error == null; i++)
            {
                switch (args[i])
                {
                    case "-etl":
                        etlFile = RequiredValue(ref i);
                        break;
                    case "-summary":
                        summary = true;
                        break;
                    case "-provider":
                        var provider = RequiredValue(ref i);
                        var fileName = provider == null ? null : RequiredValue(ref i);
                        if (fileName != null)
                        {
                            providerArgs.Add((provider, fileName, NextValue(ref i)));
                        }
                        break;
                    case "-metadata":
                        metadataFile = RequiredValue(ref i);
                        break;
                    case "-processes":
                        processesFile = RequiredValue(ref i);
                        break;
                    case "-qos":
                        qosFile = RequiredValue(ref i);
                        break;
                    case "-allowlostevents":
                        allowLostEvents = true;
                        break;
                    case "-log":
                        log = true;
                        logFile = NextValue(ref i);
                        break;
                    case "-help":
                        Console.WriteLine(Usage());
                        return 0;
                    default:
                        error = $"Unknown option: {args[i]}";
                        break;
                }
            }

            if (error == null && etlFile == null)
            {
                error = "No trace file given: -etl <trace file>";
            }
            if (error == null && !summary && providerArgs.Count == 0 && metadataFile == null && processesFile == null && qosFile == null)
            {
                error = "No job given: -summary, -provider, -metadata, -processes or -qos";
            }

            var logger = log ? new LoggerHelper(logFile ?? LoggerHelper.DefaultLogFileName) : new LoggerHelper();
            if (error != null)
            {
                logger.Error(error);
                Console.WriteLine(Usage());
                return 1;
            }

            try
            {
                var providers = new Dictionary<Guid, GenericProviderConfig>();
                foreach (var (provider, fileName, events) in providerArgs)
                {
                    var config = new GenericProviderConfig(provider, fileName, events);
                    providers.Add(config.Guid, config);
                }

                if (summary)
                {
                    EventParser.LogSummary(etlFile, logger, allowLostEvents);
                }

                if (providers.Count > 0 || metadataFile != null)
                {
                    var errors = new EventParser(providers, etlFile, logger, metadataFile).Parse(allowLostEvents);
                    var xmlHelper = new XmlHelper();
                    foreach (var config in providers.Values)
                    {
                        // A new list for each file, as XmlHelper keeps and extends the first list it gets.
                        xmlHelper.AddData(config.FileName, errors.Concat(config.GetData()).ToList());
                    }
                    await xmlHelper.Write();
                }

                if (processesFile != null)
                {
                    var processDataParser = new ProcessDataParser(etlFile, logger);
                    processDataParser.ParseProcessData();
                    processDataParser.WriteProcessListToCsvFile(processesFile);
                }

                if (qosFile != null)
                {
                    var qosDataParser = new QoSDataParser(etlFile, logger);
                    qosDataParser.ParseQoSData();
                    qosDataParser.WriteQoSProcessDataListToCsvFile(qosFile);
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                return 1;
            }

            return 0;
        }
    }
}
