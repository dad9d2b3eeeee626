/*
 * Builds memory and IO address vertices in the target state tree from a device's target-definition
 * tables. LoadVertex reads the device node from the target state service and fetches the rows of
 * the memory-and-IO definitions table through GetLogicalNodeMemoryAndIODefs. It picks either the
 * memory or the IO container name, creates a container vertex with that name, and adds one tagged
 * child per matching definition row. It then hands the container to the requested vertex. The
 * target-definitions service is looked up from the first device node seen and reused on later
 * calls.
 */
namespace Intel.DAL.Services.MemAddr.Impl
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    using log4net;

    using Intel.DAL;
    using Intel.DAL.Builders;
    using Intel.DAL.Builders.Common;
    using Intel.DAL.Common.BinaryUtilities;
    using Intel.DAL.Common.IState.Lib;
    using Intel.DAL.Job;
    using Intel.DAL.Common.IState;
    using Intel.DAL.Services.TargetTopology;
    using Intel.DAL.Services.TargetState;
    using Intel.DAL.Services.TargetDefinitions;

    /// <summary>
    /// Implements both setup interfaces, and its instances can be used across application-domain
    /// boundaries through MarshalByRefObject.
    /// </summary>
    public class ServiceMemAddrSetup : MarshalByRefObject, IServiceTargetStateSetup, IServiceMemAddrSetup
    {
        private static readonly ILog s_logger = LogManager.GetLogger(typeof(ServiceMemAddrSetup));

        /// <summary>
        /// Set only while still null, so every later LoadVertex call reuses the target-definitions
        /// service of the first non-null device node, even for another device.
        /// </summary>
        private IServiceTargetDefinitions _tdefs;
        private Dictionary<string, List<ITargetStateNav>> NavigatorIndex = new Dictionary<string, List<ITargetStateNav>>();

        public ServiceMemAddrSetup()
        {
            s_logger.InfoFormat("ServiceMemAddrSetup()");
        }

        public void LoadVertex(IServiceTargetState TargetStateService, IStateVertexLoadable vertex)
        {
            if (TargetStateService == null)
            {
                throw new MemoryArgumentNullException("TargetStateService");
            }

            if (vertex == null)
            {
                throw new MemoryArgumentNullException("vertex");
            }

            LNode logicalDevice = TargetStateService.GetDeviceNode() as LNode;

            // A null device node is not caught here; the definitions lookup below throws
            // TargetStateArgumentNullException for it.
            if ((logicalDevice != null) && (_tdefs == null))
            {
                _tdefs = logicalDevice.GetService<IServiceTargetDefinitions>();
            }

            List<MemoryAndIODef> memoryDefs = GetLogicalNodeMemoryAndIODefs(logicalDevice);

            IStateVertex loadedVertex = null;

            if (memoryDefs != null)
            {
                IStateFactory sessionFactory = TargetStateService.GetTargetStateFactory();

                string loadedVertexName = Properties.Memory.Default.MemLoadableVertexName;

                // The IO container is chosen only when the requested vertex name begins with the
                // IO name; any other name gets the memory container.
                if (vertex.Name.StartsWith(Properties.Memory.Default.IOLoadableVertexName))
                {
                    loadedVertexName = Properties.Memory.Default.IOLoadableVertexName;
                }

                loadedVertex = sessionFactory.CreateVertex(new NodeProps(), loadedVertexName);

                if (loadedVertex != null)
                {
                    foreach (MemoryAndIODef memoryDef in memoryDefs)
                    {
                        // This match ignores case, so a row named "memory0" is kept under a
                        // container named "Memory". Rows for the other container type are skipped.
                        if (memoryDef.Name.StartsWith(loadedVertexName, true, CultureInfo.CurrentCulture))
                        {
                            NodeProps memoryLocationProps = new NodeProps();
                            // Tags hold strings, so the cacheable flag and address type are stored
                            // as their ToString text.
                            memoryLocationProps.Tags = new Dictionary<string, string>();
                            memoryLocationProps.Tags.Add("EAccessWidth", memoryDef.EAccessWidth);
                            memoryLocationProps.Tags.Add("IsCacheable", memoryDef.IsCacheable.ToString());
                            memoryLocationProps.Tags.Add("EAddressType", memoryDef.EAddressType.ToString());

                            IStateVertex memoryLocationVertex = sessionFactory.CreateVertex(memoryLocationProps, memoryDef.Name);

                            sessionFactory.AddChild(loadedVertex, memoryLocationVertex, memoryDef.Name);
                        }
                    }

                    // The container is loaded only after all children are attached, and only when
                    // definitions were found and the factory returned a vertex.
                    vertex.Load(loadedVertex);
                }
            }
        }

        public List<TargetStateLoader> LoadOnTreeInitialization(Node TargetDevice)
        {
            return null;
        }

        //
        // Returns null if doesn't contain Memory and IO Addresses
        //
        private List<MemoryAndIODef> GetLogicalNodeMemoryAndIODefs(LNode LogicalNode)
        {
            List<MemoryAndIODef> memoryDefs = null;

            if (LogicalNode == null)
            {
                throw new TargetStateArgumentNullException("LogicalNode");
            }

            s_logger.DebugFormat("GetLogicalNodeMemoryAndIODefs(): LogicalNode={0}", LogicalNode.Name);

            // Looks up every table with the configured memory-and-IO table name. Each table's
            // next-generation nodes are its rows.
            IStateNavIterator tableNavs = _tdefs.GetTables(LogicalNode, Properties.Memory.Default.MemoryAndIOTargetDefsTableName);

            if (tableNavs != null)
            {
                // When tables exist but have no rows, the result is an empty list rather than
                // null. For example, tables with 3 and 0 rows give 3 definitions.
                memoryDefs = new List<MemoryAndIODef>();

                IStateNavIterator rowNavs = null;

                foreach (IStateNav table in tableNavs)
                {
                    rowNavs = table.GetNextGenNodes();

                    if (rowNavs != null)
                    {
                        foreach (IStateNav rowNav in rowNavs)
                        {
                            memoryDefs.Add(new MemoryAndIODef(rowNav));
                        }
                    }
                }
            }
            return memoryDefs;
        }
    }
}
