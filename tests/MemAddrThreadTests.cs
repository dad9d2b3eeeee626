/*
 * Checks that the per-thread service IServiceMemAddrThread takes its address sizes and
 * descriptor-table flag from the MemoryAndIOConfig table. Without that table the defaults are 46
 * physical bits, 48 linear bits and no forced lookup. A value that does not parse makes the
 * request for the service itself throw.
 */
using Intel.DAL.Services.MemAddr;
using Xunit;

namespace MemAddr.Tests
{
    public class MemAddrThreadTests
    {
        /// <summary>
        /// Each setting is a row with one Value tag, so the theory below can break one value at a
        /// time.
        /// </summary>
        private static string _Config(string physical, string linear, string force)
        {
            return Target.Table("MemoryAndIOConfig",
                                Target.Node("MaxPhysicalAddressSize", "Value=" + physical),
                                Target.Node("MaxLinearAddressSize", "Value=" + linear),
                                Target.Node("ForceDescriptorTableLookUp", "Value=" + force));
        }

        [Fact]
        public void TheThreadsConfigurationTableSetsItsAddressSizes()
        {
            Target target = new Target("threadconfig", _Config("52", "57", "true"));
            IServiceMemAddrThread config = target.Thread.GetService<IServiceMemAddrThread>();

            Assert.Equal(52, config.GetMaxPhysicalAddressSize());
            Assert.Equal(57, config.GetMaxLinearAddressSize());
            Assert.True(config.ForceDescriptorTableLookUp);
        }

        [Fact]
        public void WithoutTheTableTheDefaultsStay()
        {
            IServiceMemAddrThread config = new Target("threadnoconfig").Thread.GetService<IServiceMemAddrThread>();

            Assert.Equal(46, config.GetMaxPhysicalAddressSize());
            Assert.Equal(48, config.GetMaxLinearAddressSize());
            Assert.False(config.ForceDescriptorTableLookUp);
        }

        /// <summary>
        /// Each case leaves two settings valid and makes one unparseable.
        /// </summary>
        [Theory]
        [InlineData("forty", "57", "true")]
        [InlineData("52", "wide", "true")]
        [InlineData("52", "57", "yes")]
        public void AValueThatDoesNotParseThrows(string physical, string linear, string force)
        {
            Target target = new Target("threadbadconfig", _Config(physical, linear, force));

            // The exception comes from GetService, so the table is read when the service is
            // created, not when a size is queried.
            Assert.Throws<MemorySetupException>(() => target.Thread.GetService<IServiceMemAddrThread>());
        }
    }
}
