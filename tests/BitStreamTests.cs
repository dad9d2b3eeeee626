/*
 * Checks how GetBitStream picks stream lists from the definition tables by operation type, access
 * width, read or write, memory block and fast-read flag. _MemAddr builds a target for each test
 * from its own memory table and three fixed tables for I/O, invd and wbinvd. _Values turns each
 * returned list into one string, so every case is a single equality check. The tests cover direct
 * lookup, falling back from a missing block table, and fast-read streams that depend on
 * FastReadMemoryEn.
 */
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Builders;
using Intel.DAL.Builders.Common.Impl;
using Intel.DAL.Services.MemAddr;
using Xunit;

namespace MemAddr.Tests
{
    /// <summary>
    /// The loaded streams are cached per device type for the whole process, so each test has a
    /// device type of its own.
    /// </summary>
    public class BitStreamTests
    {
        /// <summary>
        /// Only the memory rows change between tests. The I/O table always has one 8-bit read and
        /// one 8-bit write stream, and the invd and wbinvd tables each have one 64-bit write
        /// stream.
        /// </summary>
        private static IServiceMemAddr _MemAddr(string deviceType, params string[] memNodes)
        {
            return new Target(deviceType,
                              Target.Table("memoryBitstreamDefs", memNodes),
                              Target.Table("ioBitstreamDefs", Target.Node("ioReadBitstreams", "8=ior8"), Target.Node("ioWriteBitstreams", "8=iow8")),
                              Target.Table("invdBitstreamDefs", Target.Node("invdWriteBitstreams", "64=invd64")),
                              Target.Table("wbinvdBitstreamDefs", Target.Node("wbinvdWriteBitstreams", "64=wbinvd64"))).MemAddr;
        }

        /// <summary>
        /// Values are joined in list order, so an assertion also checks the order of the streams.
        /// </summary>
        private static string _Values(List<BitStreamDefVal> bitStreams)
        {
            // Null and an empty list both mean no streams.
            return bitStreams == null ? string.Empty : string.Join(" ", bitStreams.Select(b => b.Value));
        }

        [Fact]
        public void GetBitStreamAnswersTheStreamsOfEachCategoryWidthAndBlock()
        {
            // Target.Node splits each tag at its first '=', so "64=r64a; r64b" becomes key 64 with
            // the value "r64a; r64b".
            IServiceMemAddr memAddr = _MemAddr("bitstreams",
                                               Target.Node("memReadBitstreams", "32=r32", "64=r64a; r64b"),
                                               Target.Node("memReadBitstreamsFirst", "64=rf64"),
                                               Target.Node("memReadBitstreamsNext", "64=rn64"),
                                               Target.Node("memWriteBitstreams", "64=w64"));

            // That one tag value comes back as two streams, r64a then r64b, so the value is split
            // at ';' and the surrounding space is dropped.
            Assert.Equal("r64a r64b", _Values(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, true)));
            Assert.Equal("r32", _Values(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._32, true)));
            // A memory read for block First with fast read off takes the memReadBitstreamsFirst
            // row instead of the plain memReadBitstreams row. Next does the same with its own row.
            Assert.Equal("rf64", _Values(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, true, EMemoryAccessBlock.First, false)));
            Assert.Equal("rn64", _Values(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, true, EMemoryAccessBlock.Next, false)));
            // Passing false for the read flag selects the memWriteBitstreams row.
            Assert.Equal("w64", _Values(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, false)));
            // I/O reads and writes use the read and write rows of the ioBitstreamDefs table.
            Assert.Equal("ior8", _Values(memAddr.GetBitStream(EOperationType.io, EAccessWidth._8, true)));
            Assert.Equal("iow8", _Values(memAddr.GetBitStream(EOperationType.io, EAccessWidth._8, false)));
            // The invd and wbinvd tables only have write rows, so they are queried with the read
            // flag false.
            Assert.Equal("invd64", _Values(memAddr.GetBitStream(EOperationType.invd, EAccessWidth._64, false)));
            Assert.Equal("wbinvd64", _Values(memAddr.GetBitStream(EOperationType.wbinvd, EAccessWidth._64, false)));
        }

        [Fact]
        public void MissingFirstOrNextFallsBackToThePlainStreamAndLastDoesNot()
        {
            // There are only plain read and write rows, with no First, Next or Last rows.
            IServiceMemAddr memAddr = _MemAddr("fallback", Target.Node("memReadBitstreams", "64=r64"), Target.Node("memWriteBitstreams", "64=w64"));

            // With no First row, a First read gets the plain read stream; with no Next row, a Next
            // write gets the plain write stream.
            Assert.Equal("r64", _Values(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, true, EMemoryAccessBlock.First, false)));
            Assert.Equal("w64", _Values(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, false, EMemoryAccessBlock.Next, false)));
            // Last gets nothing rather than the plain stream. _Values maps a null or empty result
            // to the empty string, so either passes.
            Assert.Equal(string.Empty, _Values(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, true, EMemoryAccessBlock.Last, false)));

            // A device type without the I/O and cache tables still answers its memory streams.
            IServiceMemAddr memoryOnly = new Target("memoryonly", Target.Table("memoryBitstreamDefs", Target.Node("memReadBitstreams", "64=r64"))).MemAddr;
            // The device type's I/O, invd and wbinvd tables are absent, and the memory lookup
            // still works.
            Assert.Equal("r64", _Values(memoryOnly.GetBitStream(EOperationType.mem, EAccessWidth._64, true)));
        }

        [Fact]
        public void FastReadIsOnOnlyWithAFastReadLastStreamAndCanBeTurnedOff()
        {
            // There is no plain read row here, only a First read row and fast-read rows for First,
            // Next and Last.
            IServiceMemAddr memAddr = _MemAddr("fastread",
                                               Target.Node("memReadBitstreamsFirst", "64=rf64"),
                                               Target.Node("memFreadBitstreamsFirst", "64=frf64"),
                                               Target.Node("memFreadBitstreamsNext", "64=frn64"),
                                               Target.Node("memFreadBitstreamsLast", "64=frl64"));

            // FastReadMemoryEn is true because the memFreadBitstreamsLast row exists.
            Assert.True(memAddr.FastReadMemoryEn);
            // With fast read requested and enabled, each block takes its memFread row.
            Assert.Equal("frf64", _Values(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, true, EMemoryAccessBlock.First, true)));
            Assert.Equal("frn64", _Values(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, true, EMemoryAccessBlock.Next, true)));
            Assert.Equal("frl64", _Values(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, true, EMemoryAccessBlock.Last, true)));
            // Asking with the fast-read flag false gives the normal First stream even while fast
            // read is enabled.
            Assert.Equal("rf64", _Values(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, true, EMemoryAccessBlock.First, false)));

            // Once the property is turned off, passing true for fast read no longer selects the
            // memFread rows.
            memAddr.FastReadMemoryEn = false;
            Assert.False(memAddr.FastReadMemoryEn);
            Assert.Equal("rf64", _Values(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, true, EMemoryAccessBlock.First, true)));

            // There is a fast-read First row but no Last row, so fast read stays off.
            IServiceMemAddr withoutLast = _MemAddr("nofastread",
                                                   Target.Node("memReadBitstreamsFirst", "64=rf64"),
                                                   Target.Node("memFreadBitstreamsFirst", "64=frf64"));
            Assert.False(withoutLast.FastReadMemoryEn);
            Assert.Equal("rf64", _Values(withoutLast.GetBitStream(EOperationType.mem, EAccessWidth._64, true, EMemoryAccessBlock.First, true)));
        }
    }
}
