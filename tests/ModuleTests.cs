/*
 * Checks what ServiceMemoryModule.Initialize registers. Device nodes of the same type share one
 * IServiceMemAddr, while a node of another type gets its own instance. Threads get an
 * IServiceMemAddrThread, and one ServiceMemAddrSetup is registered under both the generic and the
 * memory setup interfaces.
 */
using Intel.DAL.Services.MemAddr;
using Intel.DAL.Services.MemAddr.Impl;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.TargetTopology;
using Xunit;

namespace MemAddr.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void InitializeRegistersTheServicesPerDeviceTypeThreadAndSetup()
        {
            Target target = new Target("module");
            LNode sameType = new LNode(target.Registry, "module1", "module");
            LNode otherType = new LNode(target.Registry, "other0", "other");

            IServiceMemAddr memAddr = target.DeviceNode.GetService<IServiceMemAddr>();
            Assert.NotNull(memAddr);
            Assert.Same(memAddr, sameType.GetService<IServiceMemAddr>());
            Assert.NotNull(otherType.GetService<IServiceMemAddr>());
            Assert.NotSame(memAddr, otherType.GetService<IServiceMemAddr>());

            Assert.NotNull(target.Thread.GetService<IServiceMemAddrThread>());

            IServiceTargetStateSetup setup = target.Registry.GetService<IServiceTargetStateSetup>();
            Assert.IsType<ServiceMemAddrSetup>(setup);
            Assert.Same(setup, target.Registry.GetService<IServiceMemAddrSetup>());
        }
    }
}
