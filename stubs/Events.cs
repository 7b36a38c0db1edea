// Stand-in for the Windows trace-processing library's generic events, read from a JSON trace
// (see TraceProcessor.cs and README.md); only the members that ExtractETLData calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Windows.EventTracing.Events
{
    public interface IGenericEventDataSource
    {
        IReadOnlyList<IGenericEvent> Events { get; }
    }

    public interface IGenericEvent
    {
        Guid ProviderId { get; }
        string ProviderName { get; }
        int Id { get; }
        int Version { get; }
        int Level { get; }
        int Task { get; }
        int Opcode { get; }
        ulong Keyword { get; }
        TraceTimestamp Timestamp { get; }
        Guid ActivityId { get; }
        int ProcessId { get; }
        int ThreadId { get; }
        int Channel { get; }
        // A plain string: SecurityIdentifier is not supported off Windows.
        string UserSecurityIdentifier { get; }
        GenericEventFieldList Fields { get; }
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum GenericEventFieldType
    {
        Address, AddressList, Binary, BinaryList, Boolean, BooleanList, Byte, ByteList, Char, CharList,
        DateTime, DateTimeList, Double, DoubleList, Guid, GuidList, Int16, Int16List, Int32, Int32List,
        Int64, Int64List, IPAddress, IPAddressList, SByte, SByteList, SecurityIdentifier, SecurityIdentifierList,
        Single, SingleList, SocketAddress, String, StringList, Structure, TimeSpan, TimeSpanList,
        UInt16, UInt16List, UInt32, UInt32List, UInt64, UInt64List
    }

    [JsonConverter(typeof(GenericEventFieldConverter))]
    public interface IGenericEventField
    {
        string Name { get; }
        GenericEventFieldType Type { get; }
        ulong AsAddress { get; }
        IReadOnlyList<ulong> AsAddressList { get; }
        IReadOnlyList<byte> AsBinary { get; }
        IReadOnlyList<IReadOnlyList<byte>> AsBinaryList { get; }
        bool AsBoolean { get; }
        IReadOnlyList<bool> AsBooleanList { get; }
        byte AsByte { get; }
        IReadOnlyList<byte> AsByteList { get; }
        char AsChar { get; }
        IReadOnlyList<char> AsCharList { get; }
        DateTime AsDateTime { get; }
        IReadOnlyList<DateTime> AsDateTimeList { get; }
        double AsDouble { get; }
        IReadOnlyList<double> AsDoubleList { get; }
        Guid AsGuid { get; }
        IReadOnlyList<Guid> AsGuidList { get; }
        short AsInt16 { get; }
        IReadOnlyList<short> AsInt16List { get; }
        int AsInt32 { get; }
        IReadOnlyList<int> AsInt32List { get; }
        long AsInt64 { get; }
        IReadOnlyList<long> AsInt64List { get; }
        IPAddress AsIPAddress { get; }
        IReadOnlyList<IPAddress> AsIPAddressList { get; }
        sbyte AsSByte { get; }
        IReadOnlyList<sbyte> AsSByteList { get; }
        string AsSecurityIdentifier { get; }
        IReadOnlyList<string> AsSecurityIdentifierList { get; }
        float AsSingle { get; }
        IReadOnlyList<float> AsSingleList { get; }
        IPEndPoint AsSocketAddress { get; }
        string AsString { get; }
        IReadOnlyList<string> AsStringList { get; }
        IReadOnlyList<IGenericEventField> AsStructure { get; }
        TimeSpan AsTimeSpan { get; }
        IReadOnlyList<TimeSpan> AsTimeSpanList { get; }
        ushort AsUInt16 { get; }
        IReadOnlyList<ushort> AsUInt16List { get; }
        uint AsUInt32 { get; }
        IReadOnlyList<uint> AsUInt32List { get; }
        ulong AsUInt64 { get; }
        IReadOnlyList<ulong> AsUInt64List { get; }
    }

    /// <summary>
    /// An event's fields in order, with their names as Keys.
    /// </summary>
    public class GenericEventFieldList : List<IGenericEventField>
    {
        public IReadOnlyList<string> Keys => this.Select(item => item.Name).ToList();
    }

    internal record GenericEventDataSource(IReadOnlyList<IGenericEvent> Events) : IGenericEventDataSource;

    internal class GenericEvent : IGenericEvent
    {
        public Guid ProviderId { get; init; }
        public string ProviderName { get; init; }
        public int Id { get; init; }
        public int Version { get; init; }
        public int Level { get; init; }
        public int Task { get; init; }
        public int Opcode { get; init; }
        public ulong Keyword { get; init; }
        public TraceTimestamp Timestamp { get; init; }
        public Guid ActivityId { get; init; }
        public int ProcessId { get; init; }
        public int ThreadId { get; init; }
        public int Channel { get; init; }
        public string UserSecurityIdentifier { get; init; }
        public GenericEventFieldList Fields { get; init; }
    }

    /// <summary>
    /// A field keeps its JSON value and reads it as the type asked for.
    /// </summary>
    internal class GenericEventField : IGenericEventField
    {
        public string Name { get; init; }
        public GenericEventFieldType Type { get; init; }
        public JsonElement Value { get; init; }

        private T As<T>() => Value.Deserialize<T>();

        public ulong AsAddress => As<ulong>();
        public IReadOnlyList<ulong> AsAddressList => As<IReadOnlyList<ulong>>();
        public IReadOnlyList<byte> AsBinary => As<IReadOnlyList<byte>>();
        public IReadOnlyList<IReadOnlyList<byte>> AsBinaryList => As<IReadOnlyList<IReadOnlyList<byte>>>();
        public bool AsBoolean => As<bool>();
        public IReadOnlyList<bool> AsBooleanList => As<IReadOnlyList<bool>>();
        public byte AsByte => As<byte>();
        public IReadOnlyList<byte> AsByteList => As<IReadOnlyList<byte>>();
        public char AsChar => As<char>();
        public IReadOnlyList<char> AsCharList => As<IReadOnlyList<char>>();
        public DateTime AsDateTime => As<DateTime>();
        public IReadOnlyList<DateTime> AsDateTimeList => As<IReadOnlyList<DateTime>>();
        public double AsDouble => As<double>();
        public IReadOnlyList<double> AsDoubleList => As<IReadOnlyList<double>>();
        public Guid AsGuid => As<Guid>();
        public IReadOnlyList<Guid> AsGuidList => As<IReadOnlyList<Guid>>();
        public short AsInt16 => As<short>();
        public IReadOnlyList<short> AsInt16List => As<IReadOnlyList<short>>();
        public int AsInt32 => As<int>();
        public IReadOnlyList<int> AsInt32List => As<IReadOnlyList<int>>();
        public long AsInt64 => As<long>();
        public IReadOnlyList<long> AsInt64List => As<IReadOnlyList<long>>();
        public IPAddress AsIPAddress => IPAddress.Parse(As<string>());
        public IReadOnlyList<IPAddress> AsIPAddressList => As<string[]>().Select(IPAddress.Parse).ToList();
        public sbyte AsSByte => As<sbyte>();
        public IReadOnlyList<sbyte> AsSByteList => As<IReadOnlyList<sbyte>>();
        public string AsSecurityIdentifier => As<string>();
        public IReadOnlyList<string> AsSecurityIdentifierList => As<IReadOnlyList<string>>();
        public float AsSingle => As<float>();
        public IReadOnlyList<float> AsSingleList => As<IReadOnlyList<float>>();
        public IPEndPoint AsSocketAddress => IPEndPoint.Parse(As<string>());
        public string AsString => As<string>();
        public IReadOnlyList<string> AsStringList => As<IReadOnlyList<string>>();
        public IReadOnlyList<IGenericEventField> AsStructure => As<GenericEventFieldList>();
        public TimeSpan AsTimeSpan => As<TimeSpan>();
        public IReadOnlyList<TimeSpan> AsTimeSpanList => As<IReadOnlyList<TimeSpan>>();
        public ushort AsUInt16 => As<ushort>();
        public IReadOnlyList<ushort> AsUInt16List => As<IReadOnlyList<ushort>>();
        public uint AsUInt32 => As<uint>();
        public IReadOnlyList<uint> AsUInt32List => As<IReadOnlyList<uint>>();
        public ulong AsUInt64 => As<ulong>();
        public IReadOnlyList<ulong> AsUInt64List => As<IReadOnlyList<ulong>>();

        // How a member of a Structure reads when the structure is written out.
        public override string ToString() => $"{Name}={Value}";
    }

    internal class GenericEventFieldConverter : JsonConverter<IGenericEventField>
    {
        public override IGenericEventField Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => JsonSerializer.Deserialize<GenericEventField>(ref reader, options);

        public override void Write(Utf8JsonWriter writer, IGenericEventField value, JsonSerializerOptions options)
            => throw new NotSupportedException();
    }
}
