/*
 * Report option for surveys, with an id, a name and an optional default flag.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class SurveyReport
    {
        public Guid SurveyReportId { get; set; }
        public string Name { get; set; }
        public bool? IsDefault { get; set; }
    }
}
