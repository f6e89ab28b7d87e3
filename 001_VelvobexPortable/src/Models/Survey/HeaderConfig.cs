/*
 * Plain classes for a survey header's JSON config, its answer visibility events, and survey-level
 * settings. None has constructors or initializers, so a new HeaderConfig has every list and the
 * dictionary null.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace Velvobex.Portable.Models.Survey
{
	/// <summary>
	/// Stored as JSON in the header; the member names are the JSON names.
	/// </summary>
	public class HeaderConfig
	{
		public List<SurveyAnswerEvent> answerEvents { get; set; }
		/// <summary>
		/// ExpandoObject lets each external answer keep whatever members its JSON object had.
		/// </summary>
		public List<ExpandoObject> externalAnswers { get; set; }
		public List<Guid> answersRequiringAction { get; set; }
		public List<Guid> answersRequiringPicture { get; set; }
		public List<Guid> answersRequiringNotes { get; set; }
		/// <summary>
		/// Nullable here, unlike SurveyConfig.UseBigButtons, so an absent value reads as null
		/// rather than false.
		/// </summary>
		public bool? useBigButtons { get; set; }
		public Dictionary<string, string> locationAutofillValues { get; set; }
		public bool autoFilled { get; set; }
		public string autoFillKey { get; set; }
	}

	public class SurveyAnswerEvent
	{
		public Guid SurveyQuestionId { get; set; }
		public bool Visible { get; set; }
	}

	public class SurveyConfig
	{
		public bool EnableAnswerDetails { get; set; }
		public bool EnableCorrectiveActions { get; set; }
		public bool EnableAnswerPictures { get; set; }
		public bool ArchiveOnCompletion { get; set; }
		public bool ShowSurveyDetails { get; set; }
		public bool AllowCompleteWithUnansweredCompulsoryQuestions { get; set; }
		public bool EnableDelete { get; set; }
		public bool EnableSendToServer { get; set; }
		public bool EnableSurveyPictures { get; set; }
		public bool DisableCloning { get; set; }
		public bool ExportToExcel { get; set; }
		public bool EnableApprovals { get; set; }
		public bool UseBigButtons { get; set; }
		public bool ReadOnly { get; set; }
		/// <summary>
		/// Null when no value is set.
		/// </summary>
		public int? MaxPageSize { get; set; }
		public string MaxPageSizeError { get; set; }
		public string MaxPageSizeWarning { get; set; }
	}
}
