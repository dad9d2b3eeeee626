/*
 * Declares the memory address service that callers fetch for a device node. It covers settings for
 * selector override and write verification, and a most-recently-used memory cache with its size
 * and entry size. It also covers bit-stream lookup by operation type, width and direction, plus
 * queries over VMCS pointers, encodings and the nested field definitions of a thread.
 */
using System;
using System.Collections.Generic;
using Intel.DAL.Builders;
using Intel.DAL.Builders.Common.Impl;
using Intel.DAL.Builders.ArchReg;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.MemAddr
{
    /// <summary>
    /// The memory address service of one logical device type: bit streams, fast read, the memory
    /// cache and the VMCS definitions.
    /// </summary>
    public interface IServiceMemAddr
    {
        ESelectorOverride SelectorOverride { get; set; }
        bool VerifyMemoryWrite { get; set; }

        MostRecentlyUsedCache<IndexList, DataStore> GetMemoryCache();
        int MemoryCacheSize { get; set; }
        int MemoryCacheEntrySize { get; set; }
        bool IsMemoryCacheEnabled();
        void InvalidateMemoryCache();

        List<BitStreamDefVal> GetBitStream(EOperationType bsCategory, Nullable<EAccessWidth> accessWidth, bool bReadbitStream);
        /// <summary>
        /// Adds an access block and a fast-read choice to the overload above.
        /// </summary>
        List<BitStreamDefVal> GetBitStream(EOperationType bsCategory, Nullable<EAccessWidth> accessWidth, bool bReadbitStream, Nullable<EMemoryAccessBlock> accessBlock, bool bUseFastReadMemory);
        bool FastReadMemoryEn { get; set; }

        List<string> QueryVMCSPointerAccess(string vmcsPointer);
        List<string> QueryVMCSPointers();
        List<ushort> GetAllVMCSEncodings(LNodeThread threadNode);
        bool IsEncodingValid(ushort encodingToCheck, LNodeThread threadNode);
        string QueryVMCSSize(LNodeThread thread);
        string QueryVMCSRevision(LNodeThread thread);
        List<VMCSFieldType> GetVMCSFieldTypes(LNodeThread deviceNode);
        /// <summary>
        /// Each VMCS query takes the names found one level up, so a caller lists the types, then a
        /// type's groups, then a group's fields, then a field's bits.
        /// </summary>
        List<VMCSFieldGroup> GetVMCSFieldGroups(LNodeThread deviceNode, string vmcsFieldTypeName);
        List<VMCSField> GetVMCSFields(LNodeThread deviceNode, string vmcsFieldTypeName, string vmcsFieldGroupName);
        List<VMCSFieldBit> GetVMCSFieldBits(LNodeThread deviceNode, string vmcsFieldTypeName, string vmcsFieldGroupName, string vmcsFieldName);
    }
}
