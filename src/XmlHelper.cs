/*
 * Collects lines of text per output path and then writes every path's file at once, one
 * thread-pool task per file, finishing when all writes are done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ExtractETLData
{
    class XmlHelper
    {
        private readonly Dictionary<string, List<string>> fileData = new Dictionary<string, List<string>>();

        public XmlHelper() { }
        public void AddData(string file, List<string> data)
        {
            if (fileData.TryGetValue(file, out var lines))
            {
                lines.AddRange(data);
            }
            else
            {
                // The caller's list is stored itself, not copied, so later AddData calls for the
                // same path append to that caller's list.
                fileData.Add(file, data);
            }
        }
        public async Task Write()
        {
            var tasks = new List<Task>();
            foreach (var file in fileData)
            {
                var fileName = file.Key;
                var data = file.Value;
                tasks.Add(Task.Run(() =>
                {
                    // StreamWriter on a path replaces any existing file, so each file holds only
                    // the lines gathered here.
                    using var sw = new StreamWriter(fileName);
                    for (var i = 0; i < data.Count; i++)
                    {
                        sw.WriteLine(data[i]);
                    }
                }));
            }

            // If any write throws, awaiting WhenAll rethrows it; with no files gathered this
            // finishes at once.
            await Task.WhenAll(tasks);
        }
    }
}
