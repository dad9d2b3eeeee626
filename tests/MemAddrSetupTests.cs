/*
 * Checks how the memory setup service fills state vertices from the device type's memoryAndIODefs
 * table. _Load creates a named vertex and loads it through IServiceTargetStateSetup for the device
 * node. _Children renders each child as its key plus its tags, so a whole vertex is compared as a
 * list of strings. The tests cover normalised tag values, a bad address type, null arguments and a
 * device with no table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.MemAddr;
using Intel.DAL.Services.TargetState;
using Xunit;

namespace MemAddr.Tests
{
    public class MemAddrSetupTests
    {
        private static StateVertex _Load(Target target, string vertexName)
        {
            StateVertex vertex = new StateVertex(vertexName);
            target.Registry.GetService<IServiceTargetStateSetup>().LoadVertex(new TargetState(target.DeviceNode), vertex);
            return vertex;
        }

        private static IEnumerable<string> _Children(StateVertex vertex)
        {
            return vertex.Children.Select(c => c.Key + ": " + string.Join(", ", ((StateVertex)c.Value).Props.Tags.Select(t => t.Key + "=" + t.Value)));
        }

        [Fact]
        public void MemoryAndIOVerticesAreLoadedWithTheirRows()
        {
            // The tag values are written loosely on purpose: "physical" in lower case, "maybe" as
            // the cacheable flag, and one row with no address type.
            Target target = new Target("setup",
                                       Target.Table("memoryAndIODefs",
                                                    Target.Node("MemoryPhysical", "EAccessWidth=_64", "EAddressType=physical", "IsCacheable=true"),
                                                    Target.Node("IOPort", "EAccessWidth=_8", "EAddressType=Physical", "IsCacheable=false"),
                                                    Target.Node("memoryDefault", "EAccessWidth=_32", "IsCacheable=maybe")));

            // Memory takes the MemoryPhysical and memoryDefault rows and IO0 takes only IOPort.
            // The tags come out ordered as width, cacheable, address type, whatever the input
            // order. "physical" becomes Physical, "maybe" becomes False, and a missing address
            // type becomes Virtual.
            StateVertex memory = _Load(target, "Memory");
            Assert.True(memory.Loaded);
            Assert.Equal(new[] { "MemoryPhysical: EAccessWidth=_64, IsCacheable=True, EAddressType=Physical",
                                 "memoryDefault: EAccessWidth=_32, IsCacheable=False, EAddressType=Virtual" },
                         _Children(memory));
            Assert.Equal(new[] { "IOPort: EAccessWidth=_8, IsCacheable=False, EAddressType=Physical" }, _Children(_Load(target, "IO0")));
        }

        [Fact]
        public void AnUnknownAddressTypeThrows()
        {
            // "Far" is not an address type the loader accepts, so loading throws
            // ArgumentException.
            Target target = new Target("setupbadtype", Target.Table("memoryAndIODefs", Target.Node("MemoryFar", "EAddressType=Far")));

            Assert.Throws<ArgumentException>(() => _Load(target, "Memory"));
        }

        [Fact]
        public void ANullArgumentThrowsAndADeviceWithoutTheTableLeavesTheVertexUnloaded()
        {
            Target target = new Target("setupnotable");
            IServiceTargetStateSetup setup = target.Registry.GetService<IServiceTargetStateSetup>();

            // A null state or a null vertex is rejected with MemoryArgumentNullException, not a
            // plain ArgumentNullException.
            Assert.Throws<MemoryArgumentNullException>(() => setup.LoadVertex(null, new StateVertex("Memory")));
            Assert.Throws<MemoryArgumentNullException>(() => setup.LoadVertex(new TargetState(target.DeviceNode), null));
            // With no memoryAndIODefs table the load neither throws nor marks the vertex as
            // loaded.
            Assert.False(_Load(target, "Memory").Loaded);
        }
    }
}
