/*
 * Builds a serializable record of one memory or IO definition node from its tags: its name, its
 * access width as text, its parsed address type and a cacheable flag. A missing tag falls back to
 * an empty width, Virtual, or false.
 */
using System;
using Intel.DAL.Common.IState;
using Intel.DAL.Builders;

namespace Intel.DAL.Services.MemAddr.Impl
{
    [Serializable]
    public class MemoryAndIODef
    {
        public MemoryAndIODef(IStateNav nav)
        {
            Name = nav.Name;

            string strAccessWidth;
            EAccessWidth = nav.TryGetTagValue("EAccessWidth", out strAccessWidth)
                               ? strAccessWidth
                               : string.Empty;

            string strAddressType;
            // Enum.Parse ignores case here, and a tag naming no EAddressType member throws.
            EAddressType = nav.TryGetTagValue("EAddressType", out strAddressType)
                               ? (EAddressType)Enum.Parse(typeof(EAddressType), strAddressType, true)
                               : EAddressType.Virtual;

            string strIsCacheable;
            if (nav.TryGetTagValue("IsCacheable", out strIsCacheable))
            {
                bool val;
                // An IsCacheable tag that doesn't parse as a boolean leaves the property at its
                // default of false.
                if (bool.TryParse(strIsCacheable, out val))
                {
                    IsCacheable = val;
                }
            }
            else
            {
                IsCacheable = false;
            }
        }

        public string EAccessWidth { get; internal set; }
        public string Name { get; internal set; }
        public EAddressType EAddressType { get; internal set; }
        public bool IsCacheable { get; internal set; }
    }
}
