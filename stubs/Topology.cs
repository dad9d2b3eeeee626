// Stand-in for the host framework's device topology: the framework that loads the module cannot
// be had here, so this holds only what the module, the example and the tests call.
using System.Collections.Generic;
using Intel.Composite.Interface;

namespace Intel.DAL.Services.TargetTopology
{
    public enum EEnabledType
    {
        Enabled
    }

    public class Node
    {
        private readonly List<Node> _children = new List<Node>();

        protected Node(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public bool Enabled { get; set; } = true;

        public void AddChild(Node child)
        {
            _children.Add(child);
        }

        /// <summary>
        /// The enabled descendants of type T, depth first.
        /// </summary>
        public List<T> FindDescendants<T>(EEnabledType enabledType) where T : Node
        {
            List<T> found = new List<T>();
            foreach (Node child in _children)
            {
                if (child.Enabled && child is T)
                {
                    found.Add((T)child);
                }
                found.AddRange(child.FindDescendants<T>(enabledType));
            }
            return found;
        }
    }

    public class LNode : Node
    {
        private readonly IServiceRegistry _serviceRegistry;

        public LNode(IServiceRegistry serviceRegistry, string name, string deviceType) : base(name)
        {
            _serviceRegistry = serviceRegistry;
            DeviceType = deviceType;
        }

        public string DeviceType { get; private set; }

        public T GetService<T>()
        {
            return _serviceRegistry.GetService<T>(this);
        }
    }

    public class LNodeThread : LNode
    {
        public LNodeThread(IServiceRegistry serviceRegistry, string name, string deviceType) : base(serviceRegistry, name, deviceType)
        {
        }
    }
}
