/*
 * Plays the host framework's part for one run. It registers a definitions service built from an
 * XML file and a job service that holds MSR values, then initializes the memory module. It builds
 * a device node with one thread and stores the given value in that thread's MSR 0x480. It then
 * prints what the memory service, the thread's address configuration and the state setup report.
 * Each node's GetService passes that node to the same registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Intel.Composite.Interface;
using Intel.DAL.Builders;
using Intel.DAL.Builders.ArchReg;
using Intel.DAL.Builders.Common.Impl;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.MemAddr;
using Intel.DAL.Services.MemAddr.Impl;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.TargetTopology;

namespace Example
{
    /// <summary>
    /// Does the framework's part: registers the target definitions and the device's job service,
    /// loads the module, builds one device with one thread, and prints what each service answers.
    /// Arguments: [definitions.xml] [IA32_VMX_BASIC value in hex].
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Both nodes share this device type, and the definition tables are matched against it.
        /// </summary>
        private const string DeviceType = "core";

        public static void Main(string[] args)
        {
            // With no arguments, the definitions come from TargetDefinitions.xml beside the
            // program; XDocument.Load below throws if that file is missing or is not XML.
            string definitionsPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "TargetDefinitions.xml");
            // Convert.ToUInt64 with base 16 accepts an optional 0x prefix, so "ff" and "0xff" both
            // give 255; a non-hex digit throws FormatException, and more than 16 digits throw
            // OverflowException.
            ulong vmxBasic = Convert.ToUInt64(args.Length > 1 ? args[1] : "0x00da040000000004", 16);

            ServiceRegistry registry = new ServiceRegistry();
            registry.RegisterService<IServiceTargetDefinitions>(new TargetDefinitions(XDocument.Load(definitionsPath)));
            JobService device = new JobService();
            registry.RegisterService<IJobService>(device);

            new ServiceMemoryModule(registry).Initialize();

            LNode deviceNode = new LNode(registry, "core0", DeviceType);
            LNodeThread thread = new LNodeThread(registry, "core0.thread0", DeviceType);
            deviceNode.AddChild(thread);
            // The job service keys MSR values by thread object and address, so only reads run for
            // this exact thread instance see the value.
            device.SetMsr(thread, 0x480, vmxBasic);

            // The memory service is asked for on the device node, while the thread configuration
            // below is asked for on the thread. Because the registry receives a different node
            // each time, the two can resolve to different instances.
            IServiceMemAddr memAddr = deviceNode.GetService<IServiceMemAddr>();
            // Prints six lines: fast read off and then on, each with the First, Next and Last
            // blocks.
            foreach (bool fastRead in new[] { false, true })
            {
                foreach (EMemoryAccessBlock block in new[] { EMemoryAccessBlock.First, EMemoryAccessBlock.Next, EMemoryAccessBlock.Last })
                {
                    Console.WriteLine("GetBitStream(mem, 64, read, {0}, fast read {1}): {2}", block, fastRead,
                                      _Streams(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, true, block, fastRead)));
                }
            }
            // The shorter overload passes no access block and no fast-read flag.
            Console.WriteLine("GetBitStream(mem, 64, write): {0}", _Streams(memAddr.GetBitStream(EOperationType.mem, EAccessWidth._64, false)));
            Console.WriteLine("FastReadMemoryEn: {0}", memAddr.FastReadMemoryEn);
            Console.WriteLine("MemoryCacheSize: {0}, MemoryCacheEntrySize: {1}, IsMemoryCacheEnabled: {2}",
                              memAddr.MemoryCacheSize, memAddr.MemoryCacheEntrySize, memAddr.IsMemoryCacheEnabled());
            Console.WriteLine("SelectorOverride: {0}, VerifyMemoryWrite: {1}", memAddr.SelectorOverride, memAddr.VerifyMemoryWrite);

            foreach (string pointer in memAddr.QueryVMCSPointers())
            {
                Console.WriteLine("VMCS pointer {0}: {1}", pointer, string.Join(", ", memAddr.QueryVMCSPointerAccess(pointer)));
            }
            // Each encoding prints as 0x followed by four lowercase hex digits, so 10 shows as
            // 0x000a.
            List<ushort> encodings = memAddr.GetAllVMCSEncodings(thread);
            Console.WriteLine("VMCS encodings: {0}", string.Join(" ", encodings.Select(e => "0x" + e.ToString("x4"))));
            foreach (ushort encoding in new ushort[] { 0x4002, 0x6c00 })
            {
                Console.WriteLine("IsEncodingValid(0x{0:x4}): {1}", encoding, memAddr.IsEncodingValid(encoding, thread));
            }
            // Walks the VMCS definitions level by level, passing back the names read at each
            // level: field type, then group, then field, then the names of that field's bits.
            foreach (VMCSFieldType fieldType in memAddr.GetVMCSFieldTypes(thread))
            {
                foreach (VMCSFieldGroup group in memAddr.GetVMCSFieldGroups(thread, fieldType.Name))
                {
                    foreach (VMCSField field in memAddr.GetVMCSFields(thread, fieldType.Name, group.Name))
                    {
                        Console.WriteLine("VMCS {0}/{1}/{2} (0x{3:x4}) bits: {4}", fieldType.Name, group.Name, field.Name, field.EncodingAsUshort,
                                          string.Join(", ", memAddr.GetVMCSFieldBits(thread, fieldType.Name, group.Name, field.Name).Select(b => b.Name)));
                    }
                }
            }
            Console.WriteLine("QueryVMCSSize: {0}, QueryVMCSRevision: {1}", memAddr.QueryVMCSSize(thread), memAddr.QueryVMCSRevision(thread));

            IServiceMemAddrThread threadConfig = thread.GetService<IServiceMemAddrThread>();
            Console.WriteLine("MaxPhysicalAddressSize: {0}, MaxLinearAddressSize: {1}, ForceDescriptorTableLookUp: {2}",
                              threadConfig.GetMaxPhysicalAddressSize(), threadConfig.GetMaxLinearAddressSize(), threadConfig.ForceDescriptorTableLookUp);

            IServiceTargetStateSetup setup = registry.GetService<IServiceTargetStateSetup>();
            foreach (string vertexName in new[] { "Memory", "IO" })
            {
                // Each name gets a fresh, empty vertex, which LoadVertex fills through a
                // TargetState that wraps the device node. Its Children are read only after that
                // call.
                StateVertex vertex = new StateVertex(vertexName);
                setup.LoadVertex(new TargetState(deviceNode), vertex);
                Console.WriteLine("{0} vertex: {1} children", vertexName, vertex.Children.Count);
                foreach (KeyValuePair<string, IStateVertex> child in vertex.Children)
                {
                    // Any child that is not a StateVertex makes this cast throw
                    // InvalidCastException.
                    Console.WriteLine("  {0}: {1}", child.Key,
                                      string.Join(", ", ((StateVertex)child.Value).Props.Tags.Select(t => t.Key + "=" + t.Value)));
                }
            }
        }

        /// <summary>
        /// Joins the values with single spaces, so definitions "a" and "b" print as "a b". A null
        /// list prints as the word null, so a combination without streams still gets a line.
        /// </summary>
        private static string _Streams(List<BitStreamDefVal> bitStreams)
        {
            return bitStreams == null ? "null" : string.Join(" ", bitStreams.Select(b => b.Value));
        }
    }
}
