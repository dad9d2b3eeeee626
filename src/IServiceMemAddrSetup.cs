using Intel.DAL.Services.TargetState;

namespace Intel.DAL.Services.MemAddr
{
    /// <summary>
    /// The memory contract of the state setup that fills memory and I/O vertices.
    /// </summary>
    public interface IServiceMemAddrSetup : IServiceTargetStateSetup
    {
    }
}
