/*
 * Exception types for the memory module: a null-argument failure carrying the parameter name, a
 * setup failure with a message, and an invalid-VMCS-data failure that names the device type and
 * wraps the cause.
 */
using System;

namespace Intel.DAL.Services.MemAddr
{
    public class MemoryArgumentNullException : ArgumentNullException
    {
        public MemoryArgumentNullException(string paramName) : base(paramName)
        {
        }
    }

    public class MemorySetupException : Exception
    {
        public MemorySetupException(string message) : base(message)
        {
        }
    }

    public class MemoryInvalidVMCSDataException : Exception
    {
        /// <summary>
        /// For device type "core", the message reads "Invalid VMCS data for device type core".
        /// </summary>
        public MemoryInvalidVMCSDataException(string deviceType, Exception inner)
            : base(String.Format("Invalid VMCS data for device type {0}", deviceType), inner)
        {
        }
    }
}
