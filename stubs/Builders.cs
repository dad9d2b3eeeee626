// Stand-in for the host framework's builder types and VMCS definitions: the framework that loads
// the module cannot be had here, so this holds only what the module, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Builders
{
    public enum EOperationType
    {
        mem,
        io,
        invd,
        wbinvd
    }

    public enum EAccessWidth
    {
        _8 = 8,
        _16 = 16,
        _32 = 32,
        _64 = 64
    }

    public enum EMemoryAccessBlock
    {
        First,
        Next,
        Last
    }

    public enum ESelectorOverride
    {
        Default
    }

    public enum EAddressType
    {
        Physical,
        Linear,
        Virtual
    }
}

namespace Intel.DAL.Builders.Common.Impl
{
    public class BitStreamDefVal
    {
        public BitStreamDefVal(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    public static class BitstreamHandler
    {
        /// <summary>
        /// One definition for each part of the text between ';', trimmed; empty parts are skipped.
        /// </summary>
        public static List<BitStreamDefVal> GetBitStreams(string text)
        {
            return text.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0).Select(p => new BitStreamDefVal(p)).ToList();
        }
    }

    public class IndexList
    {
    }

    public class DataStore
    {
    }

    public class MostRecentlyUsedCache<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _entries = new Dictionary<TKey, TValue>();
        // Oldest first.
        private readonly LinkedList<TKey> _order = new LinkedList<TKey>();
        private int _maximumSize;

        public MostRecentlyUsedCache(int maximumSize)
        {
            _maximumSize = maximumSize;
        }

        public int Count
        {
            get { return _entries.Count; }
        }

        public void SetMaximumCacheSize(int maximumSize)
        {
            _maximumSize = maximumSize;
            _Trim();
        }

        public void Add(TKey key, TValue value)
        {
            if (_entries.ContainsKey(key))
            {
                _order.Remove(key);
            }
            _entries[key] = value;
            _order.AddLast(key);
            _Trim();
        }

        public void Clear()
        {
            _entries.Clear();
            _order.Clear();
        }

        private void _Trim()
        {
            while (_order.Count > Math.Max(_maximumSize, 0))
            {
                _entries.Remove(_order.First.Value);
                _order.RemoveFirst();
            }
        }
    }
}

namespace Intel.DAL.Builders.ArchReg
{
    /// <summary>
    /// The VMCS definitions of the thread's device type, read from its table "VMCS": field types,
    /// their groups, their fields and their bits, as nested nodes.
    /// </summary>
    public class VMCS
    {
        public List<VMCSFieldType> GetListOfFieldTypes(LNodeThread thread)
        {
            return Nodes(thread).Select(n => new VMCSFieldType(n.Name)).ToList();
        }

        // The nodes under the path of names given, in the VMCS tables of the thread's device type.
        internal static IEnumerable<IStateNav> Nodes(LNodeThread thread, params string[] path)
        {
            IStateNavIterator tables = thread.GetService<IServiceTargetDefinitions>().GetTables(thread, "VMCS");
            if (tables == null)
            {
                throw new InvalidOperationException("No VMCS table for device type " + thread.DeviceType);
            }

            IEnumerable<IStateNav> nodes = tables.SelectMany(t => t.GetNextGenNodes());
            foreach (string name in path)
            {
                nodes = nodes.Where(n => n.Name == name).SelectMany(n => n.GetNextGenNodes());
            }
            return nodes;
        }
    }

    public class VMCSFieldType
    {
        internal VMCSFieldType(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public List<VMCSFieldGroup> GetListOfFieldGroups(LNodeThread thread, string typeName)
        {
            return VMCS.Nodes(thread, typeName).Select(n => new VMCSFieldGroup(n.Name)).ToList();
        }
    }

    public class VMCSFieldGroup
    {
        internal VMCSFieldGroup(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public List<VMCSField> GetListOfFields(LNodeThread thread, string typeName, string groupName)
        {
            return VMCS.Nodes(thread, typeName, groupName).Select(n => new VMCSField(n)).ToList();
        }
    }

    public class VMCSField
    {
        private readonly IStateNav _nav;

        internal VMCSField(IStateNav nav)
        {
            _nav = nav;
        }

        public string Name
        {
            get { return _nav.Name; }
        }

        /// <summary>
        /// The tag "Encoding" in hex, such as 0x4002; a missing or bad one throws.
        /// </summary>
        public ushort EncodingAsUshort
        {
            get
            {
                string encoding;
                _nav.TryGetTagValue("Encoding", out encoding);
                return Convert.ToUInt16(encoding ?? string.Empty, 16);
            }
        }

        public List<VMCSFieldBit> GetListOfFieldBits(LNodeThread thread, string typeName, string groupName, string fieldName)
        {
            return VMCS.Nodes(thread, typeName, groupName, fieldName).Select(n => new VMCSFieldBit(n.Name)).ToList();
        }
    }

    public class VMCSFieldBit
    {
        internal VMCSFieldBit(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
