// Stand-in for the Windows trace-processing library's process data, read from a JSON trace
// (see TraceProcessor.cs and README.md); only the members that ExtractETLData calls.
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Microsoft.Windows.EventTracing.Processes
{
    public interface IProcessDataSource
    {
        IReadOnlyList<IProcess> Processes { get; }
    }

    public interface IProcess
    {
        int Id { get; }
        string ImageName { get; }
        string CommandLine { get; }
        int ParentId { get; }
        // The listed process whose Id is ParentId, else null.
        IProcess Parent { get; }
        // Null for a process that does not run from a package.
        ProcessPackage Package { get; }
    }

    public class ProcessPackage
    {
        public string FullName { get; init; }
        public string FriendlyName { get; init; }
    }

    internal class TraceProcess : IProcess
    {
        public int Id { get; init; }
        public string ImageName { get; init; }
        public string CommandLine { get; init; }
        public int ParentId { get; init; }
        [JsonIgnore]
        public IProcess Parent { get; set; }
        public ProcessPackage Package { get; init; }
    }
}
