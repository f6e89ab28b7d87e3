/*
 * Flat row that links a question to its optional parent, with a name and template.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class SurveyRelationship
    {
        public Guid SurveyQuestionId { get; set; }
        public Guid? ParentSurveyQuestionId { get; set; }
        public string Name { get; set; }
        public string Template { get; set; }
    }
}
