/*
 * Holds a survey template's config: survey setting overrides, approval settings, question names
 * for area, building and coordinates, and location autofill data. The namespace is Model.Survey,
 * not Models.Survey.
 */
using System.Collections.Generic;

namespace Velvobex.Portable.Model.Survey
{
	/// <summary>
	/// A template's JSON config. Kept in this assembly, because its repository interface names it.
	/// </summary>
	public class SurveyTemplateConfig
	{
		public TemplateSurveyConfigOverride SurveyConfig { get; set; }
		public ApprovalConfig ApprovalConfig { get; set; }
		public string AreaQuestionName { get; set; }
		public string BuildingQuestionName { get; set; }
		public string CoordinatesQuestionName { get; set; }
		public string LocationAutofill { get; set; }
		public List<string> LocationAutofillNames { get; set; }
	}

	public class TemplateSurveyConfigOverride
	{
		/// <summary>
		/// Most overrides are bool?, so an absent value reads as null; EnableSurveyPictures and
		/// DisableCloning are plain bool and read false.
		/// </summary>
		public bool? EnableAnswerDetails { get; set; }
		public bool? EnableCorrectiveActions { get; set; }
		public bool? EnableAnswerPictures { get; set; }
		public bool? ShowSurveyDetails { get; set; }
		public bool? EnableDelete { get; set; }
		public bool? EnableSendToServer { get; set; }
		public bool? UseBigButtons { get; set; }
		public bool EnableSurveyPictures { get; set; }
		public bool DisableCloning { get; set; }
	}

	public class ApprovalConfig
	{
		public bool Enabled { get; set; }
	}
}
