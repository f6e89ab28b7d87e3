/*
 * Summary of one survey instance. It holds lifecycle timestamps, question and answer counts,
 * scoring values, template details, the owner, location and building, and raw config strings. It
 * is a plain property bag, and nothing keeps the counts, timestamps or status consistent with each
 * other.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class SurveyHeader
    {
        public Guid SurveyHeaderId { get; set; }
        public DateTimeOffset Created { get; set; }
        public Guid? CreatedBy { get; set; }
        public Guid? ModifiedBy { get; set; }
        public DateTimeOffset? Updated { get; set; }
        /// <summary>
        /// Each lifecycle stage is nullable, and a null means no time is recorded for that stage.
        /// </summary>
        public DateTimeOffset? Started { get; set; }
        public DateTimeOffset? Scheduled { get; set; }
        public DateTimeOffset? Completed { get; set; }
        public DateTimeOffset? Archived { get; set; }
        public DateTimeOffset? SentForReview { get; set; }
        public int SurveyQuestionCount { get; set; }
        public int SurveyAnsweredCount { get; set; }
        public int CompulsoryAnsweredCount { get; set; }
        public int CompulsoryQuestionCount { get; set; }
        /// <summary>
        /// ScoringValue and ScoringMaxValue are nullable ints, while Score is a separate nullable
        /// decimal. Nothing here derives Score from them.
        /// </summary>
        public int? ScoringValue { get; set; }
        public int? ScoringMaxValue { get; set; }
        public decimal? Score { get; set; }
        public string Name { get; set; }
        public string SurveyNumber { get; set; }
        public bool ShowWarning { get; set; }
        public Guid SurveyTemplateId { get; set; }
        public string TemplateName { get; set; }
        public string SurveyType { get; set; }
        public string TemplateConfig { get; set; }
        public Guid? CurrentOwner { get; set; }
        public string CurrentOwnerName { get; set; }
        public int Pictures { get; set; }
        public int CorrectiveActions { get; set; }
        public string Location { get; set; }
        public string Status { get; set; }
        public bool Processed { get; set; }
        public Guid? BuildingId { get; set; }
        public string BuildingName { get; set; }
        public Guid? AreaId { get; set; }
        public string HeaderConfig { get; set; }
    }
}
