// Stand-in for the H5 client SDK (Alnonex.H5.SDK), which can't be had here: its messages and their wire format.
// A message has a function id, a head record and a body record; a record maps a tag to an item or to a group of records.
// On the wire a message is one length-prefixed frame: packet kind, serial, function id, business id, head, body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Alnonex.H5.SDK
{
    public interface IItem
    {
        void SetInt8(byte value);
        void SetInt32(uint value);
        void SetInt64(long value);
        void SetDouble(double value);
        void SetString(string value);
        void SetRawData(byte[] value, int index);
        byte GetInt8(int index);
        uint GetInt32(int index);
        ulong GetInt64(int index);
        double GetDouble(int index);
        string GetString(int index);
        byte[] GetRawData(int index);
    }

    public interface IRecord
    {
        IItem GetItem(int tag);
        IGroup GetGroup(int tag);
        IGroup SetGroup(int tag);
    }

    public interface IGroup
    {
        int RecordCount { get; }
        IRecord GetRecord(int index);
        IRecord AddRecord();
    }

    /// <summary>GetItem, GetGroup and SetGroup on the message reach its body.</summary>
    public interface IHsCommMessage : IRecord, IDisposable
    {
        uint FunctionID { get; }
        IRecord GetHead();
        IRecord GetBody();
    }

    public enum PacketKind : byte { Request, Answer, Push }

    /// <summary>Holds a long, a double or bytes (strings as UTF-8); an item never set reads as 0, "" or no bytes.</summary>
    internal class Item : IItem
    {
        internal object Value;

        public void SetInt8(byte value) { Value = (long)value; }
        public void SetInt32(uint value) { Value = (long)value; }
        public void SetInt64(long value) { Value = value; }
        public void SetDouble(double value) { Value = value; }
        public void SetString(string value) { Value = Encoding.UTF8.GetBytes(value ?? ""); }
        public void SetRawData(byte[] value, int index) { Value = value; }

        private long Long => Value is long l ? l : Value is double d ? (long)d : 0;
        public byte GetInt8(int index) => (byte)Long;
        public uint GetInt32(int index) => (uint)Long;
        public ulong GetInt64(int index) => (ulong)Long;
        public double GetDouble(int index) => Value is double d ? d : Long;
        public string GetString(int index) => Value is byte[] b ? Encoding.UTF8.GetString(b) : Value?.ToString() ?? "";
        public byte[] GetRawData(int index) => Value as byte[] ?? new byte[0];
    }

    public class Record : IRecord
    {
        internal readonly SortedDictionary<int, object> Fields = new SortedDictionary<int, object>();

        public IItem GetItem(int tag)
        {
            if (!(Fields.TryGetValue(tag, out object field) && field is Item item))
                Fields[tag] = item = new Item();
            return item;
        }

        public IGroup GetGroup(int tag) => Fields.TryGetValue(tag, out object field) ? field as Group : null;

        public IGroup SetGroup(int tag)
        {
            Group group = new Group();
            Fields[tag] = group;
            return group;
        }

        internal void Write(BinaryWriter w)
        {
            var fields = Fields.Where(f => !(f.Value is Item i) || i.Value != null).ToList();
            w.Write(fields.Count);
            foreach (var f in fields)
            {
                w.Write(f.Key);
                switch (f.Value is Item item ? item.Value : f.Value)
                {
                    case long l: w.Write((byte)0); w.Write(l); break;
                    case double d: w.Write((byte)1); w.Write(d); break;
                    case byte[] b: w.Write((byte)2); w.Write(b.Length); w.Write(b); break;
                    case Group g:
                        w.Write((byte)3);
                        w.Write(g.Records.Count);
                        foreach (Record r in g.Records)
                            r.Write(w);
                        break;
                }
            }
        }

        internal static Record Read(BinaryReader rd)
        {
            Record r = new Record();
            for (int n = rd.ReadInt32(); n > 0; n--)
            {
                int tag = rd.ReadInt32();
                switch (rd.ReadByte())
                {
                    case 0: r.Fields[tag] = new Item { Value = rd.ReadInt64() }; break;
                    case 1: r.Fields[tag] = new Item { Value = rd.ReadDouble() }; break;
                    case 2: r.Fields[tag] = new Item { Value = rd.ReadBytes(rd.ReadInt32()) }; break;
                    default:
                        Group g = new Group();
                        for (int k = rd.ReadInt32(); k > 0; k--)
                            g.Records.Add(Read(rd));
                        r.Fields[tag] = g;
                        break;
                }
            }
            return r;
        }
    }

    public class Group : IGroup
    {
        internal readonly List<Record> Records = new List<Record>();
        public int RecordCount => Records.Count;
        public IRecord GetRecord(int index) => index < Records.Count ? Records[index] : null;

        public IRecord AddRecord()
        {
            Record r = new Record();
            Records.Add(r);
            return r;
        }
    }

    public class HsCommMessage : IHsCommMessage
    {
        public HsCommMessage(int businessId, int functionId, PacketKind kind)
        {
            BusinessId = businessId;
            FunctionID = (uint)functionId;
            Kind = kind;
        }

        public int BusinessId { get; }
        public uint FunctionID { get; }
        public PacketKind Kind { get; }
        /// <summary>Pairs an answer with its request.</summary>
        public int Serial { get; set; }
        public Record Head { get; private set; } = new Record();
        public Record Body { get; private set; } = new Record();

        public IRecord GetHead() => Head;
        public IRecord GetBody() => Body;
        public IItem GetItem(int tag) => Body.GetItem(tag);
        public IGroup GetGroup(int tag) => Body.GetGroup(tag);
        public IGroup SetGroup(int tag) => Body.SetGroup(tag);
        public void Dispose() { }

        public byte[] ToFrame()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(0);
            w.Write((byte)Kind);
            w.Write(Serial);
            w.Write((int)FunctionID);
            w.Write(BusinessId);
            Head.Write(w);
            Body.Write(w);
            w.Seek(0, SeekOrigin.Begin);
            w.Write((int)ms.Length - 4);
            return ms.ToArray();
        }

        /// <summary>Reads one frame; null at the end of the stream.</summary>
        public static HsCommMessage Read(Stream stream)
        {
            byte[] length = new byte[4];
            if (stream.ReadAtLeast(length, 4, false) < 4)
                return null;
            byte[] frame = new byte[BitConverter.ToInt32(length, 0)];
            stream.ReadExactly(frame);
            BinaryReader rd = new BinaryReader(new MemoryStream(frame));
            PacketKind kind = (PacketKind)rd.ReadByte();
            int serial = rd.ReadInt32();
            int functionId = rd.ReadInt32();
            return new HsCommMessage(rd.ReadInt32(), functionId, kind) { Serial = serial, Head = Record.Read(rd), Body = Record.Read(rd) };
        }
    }
}
