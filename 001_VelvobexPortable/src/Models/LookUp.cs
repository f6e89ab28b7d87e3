/*
 * Holds a lookup entry with a code, name, colour, primary and secondary filters, a decimal custom
 * flag, raw JSON text, and optional hierarchy and project links.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class LookUp
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Colour { get; set; }
        public decimal CustomFlag { get; set; }
        public string ExternalReference { get; set; }
        public Guid? HierarchyId { get; set; }
        public string Name { get; set; }
        public string PrimaryFilter { get; set; }
        public string SecondaryFilter { get; set; }
        public string Json { get; set; }
        public Guid? ProjectId { get; set; }
    }
}
