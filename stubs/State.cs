// Stand-in for the host framework's target definition tables and target state tree: the framework
// that loads the module cannot be had here, so this holds only what the module, the example and
// the tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Intel.DAL.Common.IState;
using Intel.DAL.Common.IState.Lib;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Common.IState.Lib
{
    public class NodeProps
    {
        public Dictionary<string, string> Tags { get; set; }
    }
}

namespace Intel.DAL.Common.IState
{
    public interface IStateNodeProps
    {
        bool TryGetTagValue(string key, out string value);
    }

    public interface IStateNav : IStateNodeProps
    {
        string Name { get; }
        IStateNavIterator GetNextGenNodes();
        IEnumerable<KeyValuePair<string, string>> GetAllTagPairs();
    }

    public interface IStateNavIterator : IEnumerable<IStateNav>
    {
        bool MoveNext();
        IStateNav Current { get; }
    }

    public interface IStateVertex
    {
        string Name { get; }
    }

    public interface IStateVertexLoadable : IStateVertex
    {
        void Load(IStateVertex vertex);
    }

    public interface IStateFactory
    {
        IStateVertex CreateVertex(NodeProps props, string name);
        void AddChild(IStateVertex parent, IStateVertex child, string name);
    }

    public class StateVertex : IStateVertexLoadable
    {
        public StateVertex(string name, NodeProps props = null)
        {
            Name = name;
            Props = props;
        }

        public string Name { get; private set; }

        public NodeProps Props { get; private set; }

        /// <summary>
        /// The children in the order added, under their names; a repeated name is kept.
        /// </summary>
        public List<KeyValuePair<string, IStateVertex>> Children { get; } = new List<KeyValuePair<string, IStateVertex>>();

        public bool Loaded { get; private set; }

        public void Load(IStateVertex vertex)
        {
            Children.AddRange(((StateVertex)vertex).Children);
            Loaded = true;
        }
    }

    public class StateFactory : IStateFactory
    {
        public IStateVertex CreateVertex(NodeProps props, string name)
        {
            return new StateVertex(name, props);
        }

        public void AddChild(IStateVertex parent, IStateVertex child, string name)
        {
            ((StateVertex)parent).Children.Add(new KeyValuePair<string, IStateVertex>(name, child));
        }
    }
}

namespace Intel.DAL.Services.TargetDefinitions
{
    public interface IServiceTargetDefinitions
    {
        IStateNavIterator GetTables(Node node, string tableName);
    }

    /// <summary>
    /// The tables of a definitions file: &lt;table name=".." deviceType=".."&gt; holds nested
    /// &lt;node name=".."&gt; elements, and &lt;tag key=".." value=".."/&gt; elements are the tags
    /// of their parent.
    /// </summary>
    public class TargetDefinitions : IServiceTargetDefinitions
    {
        private readonly XDocument _document;

        public TargetDefinitions(XDocument document)
        {
            _document = document;
        }

        public IStateNavIterator GetTables(Node node, string tableName)
        {
            LNode logicalNode = node as LNode;
            List<IStateNav> tables = _document.Descendants("table")
                .Where(t => (string)t.Attribute("name") == tableName && logicalNode != null &&
                            (string)t.Attribute("deviceType") == logicalNode.DeviceType)
                .Select(t => (IStateNav)new StateNav(t))
                .ToList();
            return tables.Count > 0 ? new StateNavIterator(tables) : null;
        }

        private class StateNav : IStateNav
        {
            private readonly XElement _element;

            public StateNav(XElement element)
            {
                _element = element;
            }

            public string Name
            {
                get { return (string)_element.Attribute("name"); }
            }

            public IStateNavIterator GetNextGenNodes()
            {
                return new StateNavIterator(_element.Elements("node").Select(e => (IStateNav)new StateNav(e)).ToList());
            }

            public IEnumerable<KeyValuePair<string, string>> GetAllTagPairs()
            {
                return _element.Elements("tag")
                    .Select(t => new KeyValuePair<string, string>((string)t.Attribute("key"), (string)t.Attribute("value")));
            }

            public bool TryGetTagValue(string key, out string value)
            {
                value = GetAllTagPairs().Where(t => t.Key == key).Select(t => t.Value).FirstOrDefault();
                return value != null;
            }
        }

        private class StateNavIterator : IStateNavIterator
        {
            private readonly List<IStateNav> _navs;
            private int _index = -1;

            public StateNavIterator(List<IStateNav> navs)
            {
                _navs = navs;
            }

            public IStateNav Current
            {
                get { return _navs[_index]; }
            }

            public bool MoveNext()
            {
                return ++_index < _navs.Count;
            }

            public IEnumerator<IStateNav> GetEnumerator()
            {
                return _navs.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}

namespace Intel.DAL.Services.TargetState
{
    public interface IServiceTargetState
    {
        Node GetDeviceNode();
        IStateFactory GetTargetStateFactory();
    }

    public class TargetState : IServiceTargetState
    {
        private readonly Node _deviceNode;
        private readonly StateFactory _factory = new StateFactory();

        public TargetState(Node deviceNode)
        {
            _deviceNode = deviceNode;
        }

        public Node GetDeviceNode()
        {
            return _deviceNode;
        }

        public IStateFactory GetTargetStateFactory()
        {
            return _factory;
        }
    }

    public interface IServiceTargetStateSetup
    {
        void LoadVertex(IServiceTargetState TargetStateService, IStateVertexLoadable vertex);
        List<TargetStateLoader> LoadOnTreeInitialization(Node TargetDevice);
    }

    public class TargetStateLoader
    {
    }

    public interface ITargetStateNav
    {
    }

    public class TargetStateArgumentNullException : ArgumentNullException
    {
        public TargetStateArgumentNullException(string paramName) : base(paramName)
        {
        }
    }
}
