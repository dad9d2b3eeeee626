namespace Intel.DAL.Services.MemAddr
{
    /// <summary>
    /// The address configuration of a thread, from its MemoryAndIOConfig table.
    /// </summary>
    public interface IServiceMemAddrThread
    {
        int GetMaxPhysicalAddressSize();
        int GetMaxLinearAddressSize();
        bool ForceDescriptorTableLookUp { get; }
    }
}
