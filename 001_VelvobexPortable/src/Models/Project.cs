/*
 * Holds a project within a hierarchy: its name and code, optional survey and POWR templates with a
 * POWRFrequency, an optional date range, a barcode format, config text, and flags for existing
 * assets, existing objects and deletion.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class Project
    {
        public Guid Id { get; set; }
        public Guid HierarchyId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public Guid? SurveyTemplateId { get; set; }
        public Guid? POWRTemplateId { get; set; }
        public ProjectPOWRFrequency POWRFrequency { get; set; }
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        public string BarcodeFormat { get; set; }
        public Guid? __Group { get; set; }
        public bool AssetsExist { get; set; }
        public bool ObjectsExist { get; set; }
        public string Config { get; set; }
        public bool Deleted { get; set; }
    }
}
