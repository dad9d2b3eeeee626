/*
 * Registers the memory address services with the shared service registry when the module is
 * initialized. It covers per-device services for logical nodes and for thread nodes, and the setup
 * class that loads memory and IO vertices.
 */
using log4net;

using Intel.Composite.Interface;
using Intel.DAL.Common;
using Intel.DAL.Common.IState;
using Intel.DAL.Builders;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Job;
using Intel.DAL.Services.MemAddr;

namespace Intel.DAL.Services.MemAddr.Impl
{
    public class ServiceMemoryModule : IModule
    {
        private readonly IServiceRegistry _serviceRegistry;
        private static readonly ILog s_logger = LogManager.GetLogger(typeof(ServiceMemoryModule));

        public ServiceMemoryModule(IServiceRegistry serviceRegistry)
        {
            _serviceRegistry = serviceRegistry;
        }

        public void Initialize()
        {
            _RegisterServices();
        }

        private void _RegisterServices()
        {
            s_logger.InfoFormat("_serviceRegistry.RegisterServiceType<IServiceMemAddr, ServiceMemAddr");
            
            // Registers a memory address service whose implementation is chosen by each logical
            // node's DeviceType. Zero or more instances are allowed, with the registry and a null
            // default node passed as parameters.
            _serviceRegistry.RegisterServiceTypeByDiscriminator<IServiceMemAddr, ServiceMemAddr, LNode>
                                                                (EMultiplicity.ZeroOrMore,
                                                                (LogicalNode) => LogicalNode.DeviceType,
                                                                _serviceRegistry,
                                                                new DefaultParameter<LNode>(null));

            // Same as the registration above, but keyed on thread nodes for the per-thread
            // service.
            _serviceRegistry.RegisterServiceTypeByDiscriminator<IServiceMemAddrThread, ServiceMemAddrThread, LNodeThread>
                                                                (EMultiplicity.ZeroOrMore,
                                                                (LogicalNode) => LogicalNode.DeviceType,
                                                                _serviceRegistry,
                                                                new DefaultParameter<LNode>(null));

            // Registers ServiceMemAddrSetup as a target-state setup, also passing
            // IServiceMemAddrSetup, with zero or more instances allowed.
            _serviceRegistry.RegisterServiceType<IServiceTargetStateSetup, ServiceMemAddrSetup, IServiceMemAddrSetup>(EMultiplicity.ZeroOrMore);
        }
    }
}
