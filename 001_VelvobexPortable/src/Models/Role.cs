/*
 * Data for one role: a Guid id, a name, a description, an optional CustomerId and an IsSystem
 * flag.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class Role
    {
        public Guid RoleId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid? CustomerId { get; set; }
        public bool IsSystem { get; set; }
    }
}
