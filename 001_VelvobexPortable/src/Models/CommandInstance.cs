using System;

namespace Velvobex.Portable.Models
{
    /// <summary>
    /// A class representing a record to be stored in the CommandInstance table.
    /// Used to store code fragments that identify as Commands that can be executed by a specific device.   
    /// </summary>
    public class CommandInstance
    {
        /// <summary>
        /// CommandId identifies the record; DeviceIdentifier selects which device runs it.
        /// </summary>
        public Guid CommandId { get; set; }
        public DateTime Created { get; set; }
        public Guid DeviceIdentifier { get; set; }
        public string Command { get; set; }
        public string CommandData { get; set; }
    }
}
