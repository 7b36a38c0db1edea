using System;
using System.IO;
using System.Text;

namespace ExtractETLData
{
    /// <summary>
    /// Writes prepared CSV text to one file, replacing what it held.
    /// </summary>
    class CsvHelper
    {
        private readonly string _fileName;
        private readonly LoggerHelper _logger;

        public CsvHelper(string fileName, LoggerHelper logger)
        {
            _fileName = fileName;
            _logger = logger;
        }

        public void WriteToCsvFile(StringBuilder data)
        {
            // Write errors are logged rather than thrown, as for the metadata file.
            try
            {
                using var sw = new StreamWriter(_fileName);
                sw.Write(data);
            }
            catch (Exception e)
            {
                _logger.Error("Error writing CSV file: " + e.Message);
            }
        }
    }
}
