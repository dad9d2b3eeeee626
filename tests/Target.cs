using System.Linq;
using System.Xml.Linq;
using Intel.Composite.Interface;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.MemAddr;
using Intel.DAL.Services.MemAddr.Impl;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetTopology;

namespace MemAddr.Tests
{
    /// <summary>
    /// The framework's part, as the example does it: definitions and the device registered, the
    /// module initialized, one device node of the given type with one thread.
    /// </summary>
    internal sealed class Target
    {
        public readonly ServiceRegistry Registry = new ServiceRegistry();
        public readonly JobService Device = new JobService();
        public readonly LNode DeviceNode;
        public readonly LNodeThread Thread;

        /// <param name="tables">Tables made by Table, for deviceType.</param>
        public Target(string deviceType, params string[] tables)
        {
            string definitions = "<definitions>" + string.Concat(tables).Replace("@type", deviceType) + "</definitions>";
            Registry.RegisterService<IServiceTargetDefinitions>(new TargetDefinitions(XDocument.Parse(definitions)));
            Registry.RegisterService<IJobService>(Device);
            new ServiceMemoryModule(Registry).Initialize();
            DeviceNode = new LNode(Registry, deviceType + "0", deviceType);
            Thread = new LNodeThread(Registry, deviceType + "0.thread0", deviceType);
            DeviceNode.AddChild(Thread);
        }

        public IServiceMemAddr MemAddr
        {
            get { return DeviceNode.GetService<IServiceMemAddr>(); }
        }

        public static string Table(string name, params string[] nodes)
        {
            return "<table name='" + name + "' deviceType='@type'>" + string.Concat(nodes) + "</table>";
        }

        /// <param name="content">Tags as "key=value", and child nodes made by Node.</param>
        public static string Node(string name, params string[] content)
        {
            return "<node name='" + name + "'>" +
                   string.Concat(content.Select(c => c.StartsWith("<") ? c : "<tag key='" + c.Split('=')[0] + "' value='" + c.Substring(c.IndexOf('=') + 1) + "'/>")) +
                   "</node>";
        }
    }
}
