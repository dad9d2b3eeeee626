/*
 * Checks the VMCS queries on IServiceMemAddr. The pointer names and access come from the service
 * itself, and encodings and field lookups come from the device type's VMCS table. Size and
 * revision are read from MSR 0x480 on the thread through the job service. Without a VMCS table,
 * every field query throws with the device type in its message.
 */
using System;
using System.Linq;
using Intel.DAL.Services.MemAddr;
using Intel.DAL.Services.TargetTopology;
using Xunit;

namespace MemAddr.Tests
{
    public class VmcsTests
    {
        /// <summary>
        /// The nesting is field type, group, field and bit. Only fields carry an Encoding tag.
        /// </summary>
        private static readonly string s_vmcs =
            Target.Table("VMCS",
                         Target.Node("Control",
                                     Target.Node("Execution",
                                                 Target.Node("PinBasedControls", "Encoding=0x4000", Target.Node("NmiExiting"), Target.Node("VirtualNmis")),
                                                 Target.Node("ProcessorBasedControls", "Encoding=0x4002"))),
                         Target.Node("Guest", Target.Node("Segment", Target.Node("GuestEsSelector", "Encoding=0x0800"))));

        [Fact]
        public void OnlyTheWorkingPointerIsAVMCSPointerAndItIsRead()
        {
            IServiceMemAddr memAddr = new Target("vmcspointers").MemAddr;

            Assert.Equal(new[] { "workingpointer" }, memAddr.QueryVMCSPointers());
            Assert.Equal(new[] { "read" }, memAddr.QueryVMCSPointerAccess("workingpointer"));
            // The pointer name is matched case-sensitively, and a name that differs only in case
            // returns an empty list rather than throwing.
            Assert.Empty(memAddr.QueryVMCSPointerAccess("WorkingPointer"));
        }

        [Fact]
        public void EncodingsAreThoseOfTheTableAndZeroIsAlwaysValid()
        {
            Target target = new Target("vmcsencodings", s_vmcs);

            // The encodings come back in table order, depth first, across all types and groups.
            Assert.Equal(new ushort[] { 0x4000, 0x4002, 0x0800 }, target.MemAddr.GetAllVMCSEncodings(target.Thread));
            Assert.True(target.MemAddr.IsEncodingValid(0x4002, target.Thread));
            Assert.False(target.MemAddr.IsEncodingValid(0x4004, target.Thread));
            // Zero is accepted even though no field in the table uses it.
            Assert.True(target.MemAddr.IsEncodingValid(0, target.Thread));
        }

        [Fact]
        public void FieldTypesGroupsFieldsAndBitsAreFoundByName()
        {
            Target target = new Target("vmcsfields", s_vmcs);
            IServiceMemAddr memAddr = target.MemAddr;
            LNodeThread thread = target.Thread;

            Assert.Equal(new[] { "Control", "Guest" }, memAddr.GetVMCSFieldTypes(thread).Select(t => t.Name));
            Assert.Equal(new[] { "Segment" }, memAddr.GetVMCSFieldGroups(thread, "Guest").Select(g => g.Name));
            Assert.Equal(new[] { "PinBasedControls", "ProcessorBasedControls" }, memAddr.GetVMCSFields(thread, "Control", "Execution").Select(f => f.Name));
            Assert.Equal(new[] { "NmiExiting", "VirtualNmis" },
                         memAddr.GetVMCSFieldBits(thread, "Control", "Execution", "PinBasedControls").Select(b => b.Name));
            // An unknown name gives an empty result, not an exception, when the table exists.
            Assert.Empty(memAddr.GetVMCSFieldGroups(thread, "Host"));
            Assert.Empty(memAddr.GetVMCSFieldBits(thread, "Control", "Execution", "Unknown"));
        }

        [Fact]
        public void WithoutAVMCSTableEachQueryThrowsNamingTheDeviceType()
        {
            Target target = new Target("novmcs");
            IServiceMemAddr memAddr = target.MemAddr;
            LNodeThread thread = target.Thread;

            foreach (Action query in new Action[] { () => memAddr.GetVMCSFieldTypes(thread),
                                                    () => memAddr.GetVMCSFieldGroups(thread, "Control"),
                                                    () => memAddr.GetVMCSFields(thread, "Control", "Execution"),
                                                    () => memAddr.GetVMCSFieldBits(thread, "Control", "Execution", "PinBasedControls") })
            {
                // Each of the four queries throws MemoryInvalidVMCSDataException, and its message
                // includes the device type.
                Assert.Contains("novmcs", Assert.Throws<MemoryInvalidVMCSDataException>(query).Message);
            }
        }

        [Fact]
        public void SizeAndRevisionAreReadFromTheThreadsVmxBasicMsr()
        {
            Target target = new Target("vmcsmsr");

            // Before the MSR is set, both queries return the empty string.
            Assert.Equal(string.Empty, target.MemAddr.QueryVMCSSize(target.Thread));
            Assert.Equal(string.Empty, target.MemAddr.QueryVMCSRevision(target.Thread));

            // The low 32 bits, 4, give the revision "0x4". Bits 32 to 44 of the upper word
            // 0x00da0400 give 0x400, the size "0x400".
            target.Device.SetMsr(target.Thread, 0x480, 0x00da040000000004);
            Assert.Equal("0x400", target.MemAddr.QueryVMCSSize(target.Thread));
            Assert.Equal("0x4", target.MemAddr.QueryVMCSRevision(target.Thread));
        }
    }
}
