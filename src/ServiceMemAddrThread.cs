/*
 * Reads the MemoryAndIOConfig target definition table once, at construction, and exposes three
 * parsed settings: the maximum physical and linear address sizes and whether descriptor-table
 * lookup is forced. The table comes from the node itself when it is exactly an LNodeThread, and
 * otherwise from its first enabled descendant thread. Every node with a Value tag is cached by
 * name as raw text, and the three known names are also parsed. A malformed value for one of them
 * throws, so construction fails.
 */
using System;
using System.Collections.Generic;
using log4net;
using Intel.Composite.Interface;
using Intel.DAL.Common.IState;
using Intel.DAL.Builders;
using Intel.DAL.Builders.Common.Impl;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.MemAddr.Impl
{
    internal class ServiceMemAddrThread : MarshalByRefObject, IServiceMemAddrThread
    {
        private static readonly ILog s_logger = LogManager.GetLogger(typeof(ServiceMemAddr));

        //~~~~~~~~~~~~~~~~Configuration name strings~~~~~~~~~~~~~~~~~~
        #region Configuration name strings

        private const string strForceDescriptorTableLookUp = "ForceDescriptorTableLookUp";
        private const string strMaxPhysicalAddressSize = "MaxPhysicalAddressSize";
        private const string strMaxLinearAddressSize = "MaxLinearAddressSize";

        #endregion  Configuration name strings

        //~~~~~~~~~~~~~~~~Table strings Lists ~~~~~~~~~~~~~~~~~~
        #region Table Strings

        private const string strMemoryAndIOConfig = "MemoryAndIOConfig";
        private const string strValue = "Value";

        #endregion Table Strings

        private IServiceTargetDefinitions _tdefs;
        private LNode _DeviceNode;

        private bool _bForceDescriptorTableLookUp;
        private readonly Dictionary<string, string> _CachedMemoryAndIOConfiguration = new Dictionary<string, string>();
        /// <summary>
        /// These defaults of 46 and 48, with false for the lookup flag, stay in effect when there
        /// is no thread, no table or no matching entry.
        /// </summary>
        private int _i4MaxPhysicalAddressSize = 46;
        private int _i4MaxLinearAddressSize = 48;

        public ServiceMemAddrThread(IServiceRegistry serviceRegistry, LNode node)
        {
            _DeviceNode = node;

            if (_tdefs == null)
                _tdefs = _DeviceNode.GetService<IServiceTargetDefinitions>();

            _LoadMemoryAndIOConfigurations(node);
        }

        private void _LoadMemoryAndIOConfigurations(Node deviceNode)
        {
            if (deviceNode == null)
            {
                throw new MemorySetupException("Load Memory and IO Configurations: Invalidate Device Node passed in!");
            }

            IStateNavIterator nav = null;
            // GetType is compared exactly, so a subclass of LNodeThread takes the descendant path.
            if (deviceNode.GetType() == typeof(LNodeThread))
            {
                nav = _tdefs.GetTables(deviceNode, strMemoryAndIOConfig);
            }
            else
            {
                // With no enabled thread, nav stays null and every default is kept. With several
                // threads, only the first one's table is read.
                List<LNodeThread> threads = deviceNode.FindDescendants<LNodeThread>(EEnabledType.Enabled);
                if (threads.Count > 0)
                {
                    nav = _tdefs.GetTables(threads[0], strMemoryAndIOConfig);
                }
            }

            if (nav != null)
            {
                foreach (IStateNav tableNav in nav)
                {
                    IStateNavIterator gen = tableNav.GetNextGenNodes();
                    while (gen.MoveNext())
                    {
                        IStateNav node = gen.Current;
                        string strName = node.Name;

                        string val;
                        if (node.TryGetTagValue(strValue, out val))
                        {
                            // Every named value is stored, known or not. A later node with the
                            // same name overwrites the earlier text and, for a known name, the
                            // parsed field too.
                            _CachedMemoryAndIOConfiguration[strName] = val;

                            // Names are matched case-sensitively; unknown names are only cached.
                            switch (strName)
                            {
                                case strMaxLinearAddressSize:
                                    // A value that isn't an integer throws MemorySetupException,
                                    // so no default survives a malformed entry.
                                    if (!int.TryParse(val, out _i4MaxLinearAddressSize))
                                    {
                                        throw new MemorySetupException(
                                                        "TDEF Table MemoryAndIOConfiguration: MaxLinearAddressSize does not represent an integer!");
                                    }
                                    break;

                                case strMaxPhysicalAddressSize:
                                    if (!int.TryParse(val, out _i4MaxPhysicalAddressSize))
                                    {
                                        throw new MemorySetupException(
                                                        "TDEF Table MemoryAndIOConfiguration: MaxPhysicalAddressSize does not represent an integer!");
                                    }
                                    break;

                                case strForceDescriptorTableLookUp:
                                    // bool.TryParse accepts true or false in any letter case; any
                                    // other text throws.
                                    if (!bool.TryParse(val, out _bForceDescriptorTableLookUp))
                                    {
                                        throw new MemorySetupException(
                                                        "TDEF Table MemoryAndIOConfiguration: ForceDescriptorTableLookUp does not represent an boolean!");
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
        }

        public int GetMaxPhysicalAddressSize()
        {
            return _i4MaxPhysicalAddressSize;
        }

        public int GetMaxLinearAddressSize()
        {
            return _i4MaxLinearAddressSize;
        }

        public bool ForceDescriptorTableLookUp
        {
            get { return _bForceDescriptorTableLookUp; }
        }
    }
}
