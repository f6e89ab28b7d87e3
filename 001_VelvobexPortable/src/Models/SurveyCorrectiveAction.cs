/*
 * Property bag for one corrective action raised from a survey. It holds optional links to a survey
 * answer and header, descriptive and risk fields, processing and export markers with their dates,
 * audit fields, and several scores held as text. Nothing here computes or validates values, so
 * consumers must check the many nullable fields themselves.
 */
using System;

namespace Velvobex.Portable.Models
{
	public class SurveyCorrectiveAction
	{
		public Guid Id {get;set;}
		public Nullable<System.Guid> SurveyAnswerId {get;set;}
		public Nullable<System.Guid> SurveyHeaderId {get;set;}
		public string Number {get;set;}
		public string Status {get;set;}
		public string RequiredAction {get;set;}
		public string Impact {get;set;}
		public string Location {get;set;}
		public string Probability {get;set;}
		public Guid Category {get;set;}
		public string Description {get;set;}
		public string TemplateName {get;set;}
		public string SurveyName {get;set;}
		public string CurrentUser {get;set;}
		public string Key {get;set;}
		/// <summary>
		/// Processed and Export are nullable Guids, each paired with a nullable date on the
		/// following line. The class does not keep either pair consistent.
		/// </summary>
		public Nullable<System.Guid> Processed {get;set;}
		public Nullable<System.DateTime> ProcessedDate {get;set;}
		public Nullable<System.Guid> Export {get;set;}
		public Nullable<System.DateTime> ExportDate {get;set;}
		public Nullable<System.Guid> __User {get;set;}
		public Nullable<System.Guid> __Group {get;set;}
		public System.DateTime UpdateTimestamp {get;set;}
		/// <summary>
		/// Stored as raw bytes, unlike UpdateTimestamp, which is a DateTime, so the two cannot be
		/// compared directly.
		/// </summary>
		public byte[] InsertTimestamp {get;set;}
		public Nullable<System.Guid> UpdateId {get;set;}
		public Nullable<System.Guid> InsertId {get;set;}
		public System.Guid CustomerId {get;set;}
		public Nullable<System.DateTimeOffset> DateReported {get;set;}
		public Nullable<System.DateTimeOffset> DueDate {get;set;}
		public Nullable<System.Guid> TemplateUser {get;set;}
		public Nullable<System.Guid> TemplateGroup {get;set;}
		public Nullable<decimal> RiskScore {get;set;}
		public Nullable<System.Guid> AreaId {get;set;}
		public Nullable<System.Guid> BuildingId {get;set;}


        public Nullable<System.DateTimeOffset> Completed { get; set; }
        public Nullable<System.DateTimeOffset> Archived { get; set; } 
        /// <summary>
        /// These five scores are strings, not numbers. RiskScore above is the only numeric score
        /// field.
        /// </summary>
        public string EnvironmentalScore { get; set; }
        public string ContractualScore { get; set; }
        public string HealthAndSafetyScore { get; set; }
        public string FinancialScore { get; set; }
        public string ReputationalScore { get; set; }
	}
}
