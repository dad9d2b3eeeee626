/*
 * Serves memory and IO bit-stream definitions, VMCS metadata and VMCS MSR queries for one device
 * node. Bit streams are read from the target definition tables once per device type into static
 * dictionaries that all instances share. GetBitStream triggers that load on first use, then picks
 * a stream name from direction, access block and fast-read state. FastReadMemoryEn is resolved
 * lazily by asking GetBitStream for the fast-read Last stream. Each instance holds its own MRU
 * memory cache, and the VMCS methods rebuild their definitions from the thread node on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Composite.Interface;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Builders;
using Intel.DAL.Builders.Common.Impl;
using Intel.DAL.Builders.ArchReg;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.TargetTopology;
using log4net;

namespace Intel.DAL.Services.MemAddr.Impl
{
    public class ServiceMemAddr : MarshalByRefObject, IServiceMemAddr
    {
        private static readonly ILog s_logger = LogManager.GetLogger(typeof(ServiceMemAddr));

        /// <summary>
        /// Holds the device types whose bit-stream tables have been loaded. Only the presence of a
        /// key is checked; the stored value is never read. Because it is static, one load serves
        /// all instances of a device type.
        /// </summary>
        private static readonly Dictionary<string, bool> s_CachedDevicesMemIOBitstreams = new Dictionary<string, bool>();

        private IServiceTargetDefinitions _tdefs;
        private IServiceRegistry _serviceRegistry;
        private string _deviceType;
        private LNode _DeviceNode;

        //~~~~~~~~~~~~~~~~Table strings Lists ~~~~~~~~~~~~~~~~~~
        #region Table Strings

        private const string READBITSTREAMSFIRST = "readBitstreamsFirst";
        private const string FREADBITSTREAMSFIRST = "freadBitstreamsFirst";
        private const string FREADBITSTREAMSLAST = "freadBitstreamsLast";
        private const string READBITSTREAMS = "readBitstreams";
        private const string READBITSTREAMSNEXT = "readBitstreamsNext";
        private const string FREADBITSTREAMSNEXT = "freadBitstreamsNext";
        private const string WRITEBITSTREAMSFIRST = "writeBitstreamsFirst";
        private const string WRITEBITSTREAMS = "writeBitstreams";
        private const string WRITEBITSTREAMSNEXT = "writeBitstreamsNext";

        #endregion Table Strings

        /// <summary>
        /// Nesting is device type, then operation category, then stream name lower-cased with the
        /// category prefix removed, then the tag key. Lookups match that key against the access
        /// width's integer value as text, or against the empty string when no width is given.
        /// </summary>
        private static Dictionary<string, Dictionary<EOperationType, Dictionary<string, Dictionary<string, List<BitStreamDefVal>>>>> _Bitstreams =
            new Dictionary<string, Dictionary<EOperationType, Dictionary<string, Dictionary<string, List<BitStreamDefVal>>>>>();

        /// <summary>
        /// Null until first read; the getter then runs the setter's probe, so the value depends on
        /// whether a fast-read Last stream exists.
        /// </summary>
        private Nullable<bool> _fastReadMemoryEn;

        public ServiceMemAddr(IServiceRegistry serviceRegistry, LNode node)
        {
            SelectorOverride = ESelectorOverride.Default;
            VerifyMemoryWrite = false;
            _serviceRegistry = serviceRegistry;
            _deviceType = node.DeviceType;
            _DeviceNode = node;

            // Bit-stream loading reads its tables through this target definitions service, taken
            // from the device node.
            if (_tdefs == null)
                _tdefs = _DeviceNode.GetService<IServiceTargetDefinitions>();
        }

        // ESelector override mode
        public ESelectorOverride SelectorOverride { get; set; }

        // Verify memory region.
        public bool VerifyMemoryWrite { get; set; }

        #region Mru Cache for Memory
        /// <summary>
        /// The field initializers size the cache and record both limits from the same settings
        /// before the constructor runs. MemoryCacheSize and MemoryCacheEntrySize keep them in step
        /// afterwards.
        /// </summary>
        MostRecentlyUsedCache<IndexList, DataStore> _mrucMemory = new MostRecentlyUsedCache<IndexList, DataStore>(Properties.Memory.Default.MemoryMRUCacheSize);
        private int _mrucMemoryCacheSize = Properties.Memory.Default.MemoryMRUCacheSize;
        private int _mrucMemoryEntrySize = Properties.Memory.Default.MemoryMRUMaxDataStoreSize;

        public MostRecentlyUsedCache<IndexList, DataStore> GetMemoryCache()
        {
            return _mrucMemory;
        }
        public int MemoryCacheSize
        {
            get { return _mrucMemoryCacheSize; }
            set
            {
                _mrucMemoryCacheSize = value;
                // Only the new limit is passed to the cache; unlike the entry-size setter, this
                // one does not clear the entries.
                _mrucMemory.SetMaximumCacheSize(_mrucMemoryCacheSize);
            }
        }
        public int MemoryCacheEntrySize 
        {
            get { return _mrucMemoryEntrySize; }
            set 
            { 
                _mrucMemoryEntrySize = value;
                // The entry size is not handed to the cache, so every cached entry is dropped
                // instead.
                InvalidateMemoryCache();
            }
        }
        public bool IsMemoryCacheEnabled()
        {
            // Caching needs both settings to be positive; zero or a negative value in either turns
            // it off.
            return (MemoryCacheSize > 0 && MemoryCacheEntrySize > 0);
        }
        public void InvalidateMemoryCache()
        {
            _mrucMemory.Clear();
        }
        #endregion Mru Cache for Memory


        /// <summary>
        /// Gets the plain read or write stream, with no access block and no fast read.
        /// </summary>
        public List<BitStreamDefVal> GetBitStream(EOperationType bsCategory, Nullable<EAccessWidth> accessWidth, bool bReadbitStream)
        {
            return GetBitStream(bsCategory, accessWidth, bReadbitStream, null, false);
        }

        /// <summary>
        /// With accessBlock null the plain read or write stream is used. With First, or anything
        /// else, the first or next stream is used. Fast reads also choose a separate Last stream.
        /// </summary>
        public List<BitStreamDefVal> GetBitStream(EOperationType bsCategory, Nullable<EAccessWidth> accessWidth, bool bReadbitStream, Nullable<EMemoryAccessBlock> accessBlock, bool bUseFastReadMemory)
        {
            if (s_logger.IsDebugEnabled)
            {
                s_logger.DebugFormat("serviceMemAddr: Retrieving bitstream({0}, {1}, {2}, {3})",
                                     bsCategory, accessWidth.HasValue ? accessWidth.Value.ToString() : "<null>", 
                                     bReadbitStream, accessBlock);
            }

            bool val;
            // The first call for a device type loads all four categories. Later calls for that
            // type, from any instance, skip the load.
            if (!s_CachedDevicesMemIOBitstreams.TryGetValue(_deviceType, out val))
            {
                _LoadBitstreamsFromTDefs();
            }

            string strWidth = string.Empty;
            if (accessWidth.HasValue)
                strWidth = ((int)accessWidth.Value).ToString();

            // Fast read is used only when it is both requested and enabled. On first use, reading
            // FastReadMemoryEn calls back into this method.
            bUseFastReadMemory &= FastReadMemoryEn;

            // The direction picks the family. A null block picks the plain stream, First picks the
            // first stream, and any other block, Last included, picks the next stream. For
            // example, a write with block Last resolves to writeBitstreamsNext.
            string strBitstream = bReadbitStream ?
                accessBlock == null ?
                READBITSTREAMS :
                accessBlock == EMemoryAccessBlock.First ?
                READBITSTREAMSFIRST :
                READBITSTREAMSNEXT :
                accessBlock == null ?
                WRITEBITSTREAMS :
                accessBlock == EMemoryAccessBlock.First ?
                WRITEBITSTREAMSFIRST :
                WRITEBITSTREAMSNEXT;

            // With fast read on, a read with any block is remapped, and only here does Last get a
            // name of its own. For example, a read with block First and fast read gives
            // freadBitstreamsFirst, looked up as freadbitstreamsfirst.
            if (bUseFastReadMemory && bReadbitStream && accessBlock != null)
                switch (accessBlock)
                {
                    case EMemoryAccessBlock.First: strBitstream = FREADBITSTREAMSFIRST; break;
                    case EMemoryAccessBlock.Last: strBitstream = FREADBITSTREAMSLAST; break;
                    default: strBitstream = FREADBITSTREAMSNEXT; break;
                }

            // The list stays empty if the device, category or stream name is missing. If the name
            // exists but the width does not, TryGetValue sets it to null.
            List<BitStreamDefVal> bitStreams = new List<BitStreamDefVal>();

            // Find the relevant bitstreams
            bool bFound = false;
            Dictionary<EOperationType, Dictionary<string, Dictionary<string, List<BitStreamDefVal>>>> opDict;
            Dictionary<string, Dictionary<string, List<BitStreamDefVal>>> accessWidthDict;
            Dictionary<string, List<BitStreamDefVal>> bitStreamDict;
            // The loader keys by the lower-cased bit stream name, then by the width.
            if ((_Bitstreams.TryGetValue(_deviceType, out opDict)) &&
                opDict.TryGetValue(bsCategory, out accessWidthDict) &&
                accessWidthDict.TryGetValue(strBitstream.ToLower(), out bitStreamDict))
            {
                bFound = bitStreamDict.TryGetValue(strWidth, out bitStreams);
            }

            // A block stream missing for this width falls back to the plain stream of the same
            // direction, without fast read. Last never falls back, so the FastReadMemoryEn probe
            // sees a missing fast Last stream as null or empty.
            if ((accessBlock != null) && !bFound && (accessBlock != EMemoryAccessBlock.Last))
            {
                bitStreams = GetBitStream(bsCategory, accessWidth, bReadbitStream, null, false);
            }

            return bitStreams;
        }
        
        // Load the bitstreams for each category from the target definition tables.
        private void _LoadBitstreamsFromTDefs()
        {
            // Each category reads its own table path; a category with no table adds nothing.
            _LoadBitstreamsPerCategory("memoryBitstreamDefs", EOperationType.mem);
            _LoadBitstreamsPerCategory("ioBitstreamDefs", EOperationType.io);
            _LoadBitstreamsPerCategory("invdBitstreamDefs", EOperationType.invd);
            _LoadBitstreamsPerCategory("wbinvdBitstreamDefs", EOperationType.wbinvd);

            // So that we don't ever try to load these again for this device.
            s_CachedDevicesMemIOBitstreams[_deviceType] = true;
        }

        private void _LoadBitstreamsPerCategory(string strPath, EOperationType bsCategory)
        {
            // Get all the bitstreams at path and load them in the class. A device type without
            // the table (GetTables answers null) has none of that category.
            foreach (IStateNav nav in _tdefs.GetTables(_DeviceNode, strPath) ?? Enumerable.Empty<IStateNav>())
            {
                // Each generated child node of a table is one bit-stream definition.
                IStateNavIterator gen = nav.GetNextGenNodes();
                while (gen.MoveNext())
                {
                    IStateNav node = gen.Current;

                    IEnumerable<KeyValuePair<string, string>> tags = node.GetAllTagPairs();

                    // The name is lower-cased before the prefix check, so the match ignores case.
                    // For example, memReadBitstreams under category mem becomes readbitstreams,
                    // the same key GetBitStream builds from READBITSTREAMS.
                    string strBitstream = node.Name.ToLower();

                    // Remove the category prefix from the bitstream name
                    string strBitstreamCategory = bsCategory.ToString().ToLower();
                    if (strBitstream.StartsWith(strBitstreamCategory))
                    {
                        strBitstream = strBitstream.Substring(strBitstreamCategory.Length);
                    }

                    // Each tag is one width: its key becomes the width key and its value is parsed
                    // into the stream list. The nested dictionaries are created on demand, so a
                    // node without tags leaves no entry, and a repeated name and width replaces
                    // the earlier list.
                    foreach (KeyValuePair<string, string> tag in tags)
                    {
                        Dictionary<EOperationType, Dictionary<string, Dictionary<string, List<BitStreamDefVal>>>> opDict;
                        if (!_Bitstreams.TryGetValue(_deviceType, out opDict))
                        {
                            opDict = _Bitstreams[_deviceType] = new Dictionary<EOperationType, Dictionary<string, Dictionary<string, List<BitStreamDefVal>>>>();
                        }

                        Dictionary<string, Dictionary<string, List<BitStreamDefVal>>> accessWidthDict;
                        if (!opDict.TryGetValue(bsCategory, out accessWidthDict))
                        {
                            accessWidthDict = opDict[bsCategory] = new Dictionary<string, Dictionary<string, List<BitStreamDefVal>>>();
                        }

                        Dictionary<string, List<BitStreamDefVal>> bitStreamsByWidth;
                        if (!accessWidthDict.TryGetValue(strBitstream, out bitStreamsByWidth))
                        {
                            bitStreamsByWidth = accessWidthDict[strBitstream] = new Dictionary<string, List<BitStreamDefVal>>();
                        }

                        bitStreamsByWidth[tag.Key] = BitstreamHandler.GetBitStreams(tag.Value);
                    }
                }
            }
        }


        #region FastReadMemory

        public bool FastReadMemoryEn
        {
            get
            {
                // The first read goes through the setter with true, which probes for the stream
                // and drops to false if it is absent.
                if (!_fastReadMemoryEn.HasValue)
                { FastReadMemoryEn = true; } // set it, so that it goes through the initialization and if-fails check
                return (_fastReadMemoryEn.Value);
            }
            set
            {
                if (value)
                {
                    // The field is set before probing because GetBitStream reads FastReadMemoryEn,
                    // and a value already present keeps the getter from re-entering this setter.
                    // The probe asks for the EAccessWidth._64 fast-read Last stream, which has no
                    // plain fallback.
                    _fastReadMemoryEn = true;
                    List<BitStreamDefVal> bitStreams = GetBitStream(EOperationType.mem, EAccessWidth._64, true, EMemoryAccessBlock.Last, _fastReadMemoryEn.Value);
                    // If the device type has no such stream, fast read is disabled. Setting false
                    // skips the probe entirely.
                    if (bitStreams == null || bitStreams.Count == 0)
                    { _fastReadMemoryEn = false; }
                }
                else
                    _fastReadMemoryEn = false;
            }
        }

        #endregion FastReadMemory

        #region VMCS Changes

        public List<string> QueryVMCSPointerAccess(string vmcsPointer)
        {
            List<string> vmcsPointerAccess = new List<string>();
            // String.Compare here is case-sensitive, so only that exact pointer name gets read
            // access; any other name gets an empty list.
            if (String.Compare(vmcsPointer, "workingpointer") == 0) { vmcsPointerAccess.Add("read"); }
            return vmcsPointerAccess;
        }

        public List<string> QueryVMCSPointers()
        {
            // This is the only pointer name reported, and it is the one QueryVMCSPointerAccess
            // grants read access to.
            return new List<string>(new string[] { "workingpointer" });
        }

        // Get all VMCS Field encodings
        public List<ushort> GetAllVMCSEncodings(LNodeThread threadNode)
        {
            // Walks field types, then their groups, then their fields, in the order the
            // definitions return them. Duplicates are kept, and each call rebuilds the definitions
            // from the thread node.
            List<ushort> listVmcsEncoding = new List<ushort>();

            VMCS vmcsdef = new VMCS();
            List<VMCSFieldType> vmcsFieldTypes = vmcsdef.GetListOfFieldTypes(threadNode);

            foreach (VMCSFieldType fieldType in vmcsFieldTypes)
            {
                List<VMCSFieldGroup> vmcsFieldGroups = fieldType.GetListOfFieldGroups(threadNode, fieldType.Name);

                foreach (VMCSFieldGroup fieldGroup in vmcsFieldGroups)
                {
                    List<VMCSField> fieldDeclarations = fieldGroup.GetListOfFields(threadNode, fieldType.Name, fieldGroup.Name);

                    foreach (VMCSField field in fieldDeclarations)
                    {
                        // VMCS Field Encoding value range is 0-7FFF. As per SDM this is a 15 bit value
                        // hence we use a ushort here
                        listVmcsEncoding.Add(field.EncodingAsUshort);
                    }
                }
            }

            return listVmcsEncoding;
        }

        // Check if input encoding is valid
        public bool IsEncodingValid(ushort encodingToCheck, LNodeThread threadNode)
        {
            List<ushort> encodings = GetAllVMCSEncodings(threadNode);
            bool returnValue = false;

            // Find returns the first equal element, or 0 when none matches. A nonzero encoding is
            // therefore valid only if it is listed, while 0 passes whatever the list holds; for
            // example, 0x0010 passes only if present.
            if (encodings.Find((ushort e) => e.CompareTo(encodingToCheck) == 0) != 0 || (0 == encodingToCheck))
            {
                returnValue = true;
            }

            return returnValue;
        }

        // Obtains VMCS size from msr ia32_vmx_basic (0x480)
        public string QueryVMCSSize(LNodeThread thread)
        {
            string strSize = string.Empty;

            try
            {
                BitData val;
                // Builds a job with a single read on its main builder, runs it on the given thread
                // and waits for completion before fetching the data.
                IJobService jobService = _serviceRegistry.GetService<IJobService>();
                IJob job = jobService.CreateJob("VMCSSize");
                IBuilderArchReg mainBuilder = jobService.GetBuilder<IBuilderArchReg>(job.Main);
                // The format yields msr._address('0x480'), and the result is fetched back under
                // the name msr.
                mainBuilder.Read(String.Format("msr._address('0x{0:x}')", 0x480));

                val = job.Execute(thread).WaitCompletion().GetData().Read("msr") as BitData;

                if (val != null)
                {
                    // Bits 32 to 44 of the MSR value, 13 bits starting at bit 32, hold the VMCS
                    // region size and are returned as hex. On a null read the result stays the
                    // empty string.
                    val = val.Read(32, 13) as BitData;
                    // A failed bit slice gives <Unknown>, distinct from the empty string returned
                    // when the MSR read itself gives nothing.
                    strSize = val != null ? val.__hex__() : "<Unknown>";
                }
            }
            catch { throw; }

            return strSize;
        }

        // Obtains VMCS revision from msr ia32_vmx_basic (0x480)
        public string QueryVMCSRevision(LNodeThread thread)
        {
            string strRevision = string.Empty;

            try
            {
                BitData val;
                IJobService jobService = _serviceRegistry.GetService<IJobService>();
                IJob job = jobService.CreateJob("VMCSRevision");
                IBuilderArchReg mainBuilder = jobService.GetBuilder<IBuilderArchReg>(job.Main);
                mainBuilder.Read(String.Format("msr._address('0x{0:x}')", 0x480));

                val = job.Execute(thread).WaitCompletion().GetData().Read("msr") as BitData;

                if (val != null)
                {
                    // The low 32 bits of the MSR value, holding the revision identifier in bits
                    // 30:0, are returned as hex.
                    val = val.Read(0, 32) as BitData;
                    // This is the same MSR read as QueryVMCSSize in its own job; only the bit
                    // slice differs.
                    strRevision = val != null ? val.__hex__() : "<Unknown>";
                }
            }
            catch { throw; }

            return strRevision;
        }

        // Get the VMCS field types of the device
        public List<VMCSFieldType> GetVMCSFieldTypes(LNodeThread deviceNode)
        {
            VMCS vmcsdef = new VMCS();
            List<VMCSFieldType> vmcsFieldTypes = new List<VMCSFieldType>();

            try
            {
                // Any failure while reading the definitions is rethrown as
                // MemoryInvalidVMCSDataException carrying the device type, so callers see one
                // exception type.
                vmcsFieldTypes = vmcsdef.GetListOfFieldTypes(deviceNode);
            }
            catch (Exception ex)
            {
                throw new MemoryInvalidVMCSDataException(deviceNode.DeviceType, ex);
            }

            return vmcsFieldTypes;
        }

        // Get the VMCS field groups of a field type
        public List<VMCSFieldGroup> GetVMCSFieldGroups(LNodeThread deviceNode, string vmcsFieldTypeName)
        {
            VMCS vmcsdef = new VMCS();
            List<VMCSFieldGroup> vmcsFieldGroups = new List<VMCSFieldGroup>();

            try
            {
                // An unmatched type name leaves the empty list. The loop does not stop at a match,
                // so if a name repeats, the last match wins.
                foreach (VMCSFieldType fieldType in vmcsdef.GetListOfFieldTypes(deviceNode))
                {
                    if (String.Compare(fieldType.Name, vmcsFieldTypeName) == 0)
                    {
                        vmcsFieldGroups = fieldType.GetListOfFieldGroups(deviceNode, vmcsFieldTypeName);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new MemoryInvalidVMCSDataException(deviceNode.DeviceType, ex);
            }

            return vmcsFieldGroups;
        }

        // Get the VMCS fields of a field group
        public List<VMCSField> GetVMCSFields(LNodeThread deviceNode, string vmcsFieldTypeName, string vmcsFieldGroupName)
        {
            VMCS vmcsdef = new VMCS();
            List<VMCSField> vmcsFields = new List<VMCSField>();

            try
            {
                // Same name matching as GetVMCSFieldGroups, one level deeper: the type name, then
                // the group name, with an empty list when either is absent.
                foreach (VMCSFieldType fieldType in vmcsdef.GetListOfFieldTypes(deviceNode))
                {
                    if (String.Compare(fieldType.Name, vmcsFieldTypeName) == 0)
                    {
                        foreach (VMCSFieldGroup fieldGroup in fieldType.GetListOfFieldGroups(deviceNode, vmcsFieldTypeName))
                        {
                            if (String.Compare(fieldGroup.Name, vmcsFieldGroupName) == 0)
                            {
                                vmcsFields = fieldGroup.GetListOfFields(deviceNode, vmcsFieldTypeName, vmcsFieldGroupName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new MemoryInvalidVMCSDataException(deviceNode.DeviceType, ex);
            }

            return vmcsFields;
        }

        // Get the bits of a VMCS field
        public List<VMCSFieldBit> GetVMCSFieldBits(LNodeThread deviceNode, string vmcsFieldTypeName, string vmcsFieldGroupName, string vmcsFieldName)
        {
            VMCS vmcsdef = new VMCS();
            List<VMCSFieldBit> vmcsFieldBits = new List<VMCSFieldBit>();

            try
            {
                // Matches type, group and field by case-sensitive name; an unmatched name at any
                // level yields an empty list.
                foreach (VMCSFieldType fieldType in vmcsdef.GetListOfFieldTypes(deviceNode))
                {
                    if (String.Compare(fieldType.Name, vmcsFieldTypeName) == 0)
                    {
                        foreach (VMCSFieldGroup fieldGroup in fieldType.GetListOfFieldGroups(deviceNode, vmcsFieldTypeName))
                        {
                            if (String.Compare(fieldGroup.Name, vmcsFieldGroupName) == 0)
                            {
                                foreach (VMCSField field in fieldGroup.GetListOfFields(deviceNode, vmcsFieldTypeName, vmcsFieldGroupName))
                                {
                                    if (String.Compare(field.Name, vmcsFieldName) == 0)
                                    {
                                        vmcsFieldBits = field.GetListOfFieldBits(deviceNode, vmcsFieldTypeName, vmcsFieldGroupName, vmcsFieldName);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new MemoryInvalidVMCSDataException(deviceNode.DeviceType, ex);
            }

            return vmcsFieldBits;
        }
        #endregion

    }
}
