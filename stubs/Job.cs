// Stand-in for the host framework's job service and for the device that runs its register reads:
// neither can be had here, so this holds only what the module, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Intel.DAL.Builders.ArchReg;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Job;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Common.BinaryUtilities
{
    public class BitData
    {
        private readonly ulong _value;
        private readonly int _bitCount;

        public BitData() : this(0, 0)
        {
        }

        public BitData(ulong value, int bitCount)
        {
            _value = value;
            _bitCount = bitCount;
        }

        /// <summary>
        /// The count bits from bit start on, as a BitData of that width.
        /// </summary>
        public BitData Read(int start, int count)
        {
            if (start < 0 || count < 1 || start + count > _bitCount)
            {
                throw new ArgumentOutOfRangeException("count", String.Format("Bits {0} to {1} are outside a {2}-bit value", start, start + count - 1, _bitCount));
            }
            ulong mask = count == 64 ? ulong.MaxValue : (1UL << count) - 1;
            return new BitData((_value >> start) & mask, count);
        }

        public string __hex__()
        {
            return "0x" + _value.ToString("x");
        }
    }
}

namespace Intel.DAL.Job
{
    public class JobBlock
    {
        internal List<string> Reads { get; } = new List<string>();
    }

    public class JobData
    {
        internal Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public object Read(string registerClass)
        {
            object value;
            Values.TryGetValue(registerClass, out value);
            return value;
        }
    }

    public class JobResult
    {
        private readonly JobData _data;

        internal JobResult(JobData data)
        {
            _data = data;
        }

        public JobResult WaitCompletion()
        {
            return this;
        }

        public JobData GetData()
        {
            return _data;
        }
    }
}

namespace Intel.DAL.Builders.ArchReg
{
    public interface IBuilderArchReg
    {
        void Read(string register);
    }
}

namespace Intel.DAL.Services.Job
{
    public interface IJob
    {
        JobBlock Main { get; }
        JobResult Execute(LNodeThread thread);
    }

    public interface IJobService
    {
        IJob CreateJob(string name);
        T GetBuilder<T>(JobBlock block);
    }

    /// <summary>
    /// Runs the recorded reads on the device stand-in, which holds the MSRs set for each thread.
    /// </summary>
    public class JobService : IJobService
    {
        private static readonly Regex s_msrRead = new Regex(@"^msr\._address\('0x([0-9a-fA-F]+)'\)$");
        private readonly Dictionary<(LNodeThread, uint), ulong> _msrs = new Dictionary<(LNodeThread, uint), ulong>();

        public void SetMsr(LNodeThread thread, uint address, ulong value)
        {
            _msrs[(thread, address)] = value;
        }

        public IJob CreateJob(string name)
        {
            return new DeviceJob(this);
        }

        public T GetBuilder<T>(JobBlock block)
        {
            return (T)(IBuilderArchReg)new ArchRegBuilder(block);
        }

        private class ArchRegBuilder : IBuilderArchReg
        {
            private readonly JobBlock _block;

            public ArchRegBuilder(JobBlock block)
            {
                _block = block;
            }

            public void Read(string register)
            {
                _block.Reads.Add(register);
            }
        }

        private class DeviceJob : IJob
        {
            private readonly JobService _device;

            public DeviceJob(JobService device)
            {
                _device = device;
            }

            public JobBlock Main { get; } = new JobBlock();

            public JobResult Execute(LNodeThread thread)
            {
                JobData data = new JobData();
                foreach (string read in Main.Reads)
                {
                    Match match = s_msrRead.Match(read);
                    if (!match.Success)
                    {
                        throw new FormatException("Cannot parse the register read " + read);
                    }

                    ulong value;
                    data.Values["msr"] = _device._msrs.TryGetValue((thread, Convert.ToUInt32(match.Groups[1].Value, 16)), out value)
                                             ? new BitData(value, 64)
                                             : null;
                }
                return new JobResult(data);
            }
        }
    }
}
