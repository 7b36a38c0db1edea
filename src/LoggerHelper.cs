using System;
using System.IO;

namespace ExtractETLData
{
    class LoggerHelper
    {
        /// <summary>
        /// Static and writable, so a change here affects every logger created afterwards.
        /// </summary>
        public static string DefaultLogFileName = "ExtractETLData_Log.log";
        private bool UseFile { get; set; }
        private string LogFileName { get; set; }
        private TextWriter StandardOutput { get; set; }

        // Formats used for logging - writing to console and writing to file if specified
        private readonly string InfoFormat = "{0} [INF] {1}";
        private readonly string ErrorFormat = "{0} [ERR] {1}";

        public LoggerHelper()
        { 
            UseFile = false;
            StandardOutput = Console.Out;
        }

        /// <summary>
        /// A null file name leaves file logging off, the same as the parameterless constructor.
        /// </summary>
        public LoggerHelper(string fileName)
        {
            SetLogFileName(fileName);
            StandardOutput = Console.Out;
        }

        // Change the logging file name or turn off file logging if none was specified
        public void SetLogFileName(string fileName)
        {
            // Null is ignored, so this cannot switch file logging back off once it is on.
            if (fileName != null)
            {
                LogFileName = fileName;
                UseFile = true;
            }
        }

        public void Information(string message)
        {
            WriteToLog(message, false);
        }

        public void Error(string errorMsg)
        {
            WriteToLog(errorMsg, true);
        }

        // Logs the message to the console and if a log file name is specified, to the log file
        private void WriteToLog(string message, bool isError)
        {
            var format = isError ? ErrorFormat : InfoFormat;
            var timeStamp = DateTime.UtcNow;

            // The file is opened for append and closed on every message, so the log survives
            // between calls at the cost of reopening it each time.
            if (UseFile && LogFileName != null)
            {
                // Create the file and redirect console output to the file
                var fileStream = new FileStream(LogFileName, FileMode.Append);
                var writer = new StreamWriter(fileStream);
                // Console output is pointed at the file for one line and then restored, so the
                // same format call writes both copies. An exception here would leave the console
                // still pointing at the file.
                Console.SetOut(writer);
                Console.WriteLine(format, timeStamp.ToString("u"), message);

                // Restoring the console before closing the writer keeps later console writes away
                // from a closed stream.
                Console.SetOut(StandardOutput);

                writer.Close();
                fileStream.Close();
            }

            // Write output to the console as well - resets the console to the correct stream when needed
            Console.WriteLine(format, timeStamp.ToString("u"), message);
        }
    }
}
