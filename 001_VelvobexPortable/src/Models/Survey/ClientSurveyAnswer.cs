/*
 * Wraps one survey answer held in the Entity base's name-keyed store, so each property reads and
 * writes its own slot through the indexer, casting on read. Most getters cast directly, so a
 * stored value of another type fails the cast. A few apply defaults instead: ShowWarning is false,
 * Visible is true, AutoFillEnabled is false and both counts are 0, and SectionProgress also parses
 * text. The question link and Transient flag live on the object itself, outside the store.
 */
using Velvobex.Portable.Database;
using System;

namespace Velvobex.Portable.Models.Survey
{
	public class ClientSurveyAnswer : Entity
	{
		public ClientSurveyAnswer(string tableName) : base(tableName) { }
		/// <summary>
		/// HasValue is checked first because unboxing null into a non-nullable Guid would throw, so
		/// an answer with no Id reads as Guid.Empty.
		/// </summary>
		public Guid Id { get { return HasValue(nameof(Id)) ? (Guid)this[nameof(Id)] : default(Guid); } set { this[nameof(Id)] = value; } }

		public object Value { get { return this[nameof(Value)]; } set { this[nameof(Value)] = value; } }
		public object BinaryValue { get { return this[nameof(BinaryValue)]; } set { this[nameof(BinaryValue)] = value; } }

		public Guid? SurveyQuestionId { get { return (Guid?)this[nameof(SurveyQuestionId)]; } set { this[nameof(SurveyQuestionId)] = value; } }

		public Guid? SurveyHeaderId { get { return (Guid?)this[nameof(SurveyHeaderId)]; } set { this[nameof(SurveyHeaderId)] = value; } }

		public Guid? __User { get { return (Guid?)this[nameof(__User)]; } set { this[nameof(__User)] = value; } }
		public Guid? __CustomerId { get { return (Guid?)this[nameof(__CustomerId)]; } set { this[nameof(__CustomerId)] = value; } }
		public Guid? ParentSurveyAnswerId { get { return (Guid?)this[nameof(ParentSurveyAnswerId)]; } set { this[nameof(ParentSurveyAnswerId)] = value; } }

		public string QuestionNumber { get { return (string)this[nameof(QuestionNumber)]; } set { this[nameof(QuestionNumber)] = value; } }
		public string QuestionName { get { return (string)this[nameof(QuestionName)]; } set { this[nameof(QuestionName)] = value; } }
		public string Label { get { return (string)this[nameof(Label)]; } set { this[nameof(Label)] = value; } }
		public string QuestionTemplate { get { return (string)this[nameof(QuestionTemplate)]; } set { this[nameof(QuestionTemplate)] = value; } }
		/// <summary>
		/// The slot must hold a boxed decimal or null; a boxed int or double here fails the cast
		/// rather than converting.
		/// </summary>
		public decimal? RepeatableItemIndex { get { return (decimal?)this[nameof(RepeatableItemIndex)]; } set { this[nameof(RepeatableItemIndex)] = value; } }
		public bool? Compulsory { get { return (bool?)this[nameof(Compulsory)]; } set { this[nameof(Compulsory)] = value; } }
		/// <summary>
		/// The two flags default differently when the slot is null: ShowWarning falls back to false
		/// and Visible to true.
		/// </summary>
		public bool ShowWarning { get { return ((bool?)this[nameof(ShowWarning)]).GetValueOrDefault(false); } set { this[nameof(ShowWarning)] = value; } }
		public bool Visible { get { return ((bool?)this[nameof(Visible)]).GetValueOrDefault(true); } set { this[nameof(Visible)] = value; } }

		public ClientSurveyQuestion question { get; set; }

		public string Notes { get { return (string)this["Notes"]; } set { this["Notes"] = value; } }
		public string ApprovalNotes { get { return (string)this["ApprovalNotes"]; } set { this["ApprovalNotes"] = value; } }
		/// <summary>
		/// A null slot is tested before the cast, so an unset flag reads as false instead of
		/// throwing.
		/// </summary>
		public bool AutoFillEnabled { get { return this["AutoFillEnabled"] != null && (bool)this["AutoFillEnabled"]; } set { this["AutoFillEnabled"] = value; } }
		public DateTimeOffset? Modified { get { return (DateTimeOffset?)this["Modified"]; } set { this["Modified"] = value; } }
		public DateTimeOffset? Created { get { return (DateTimeOffset?)this["Created"]; } set { this["Created"] = value; } }

		/// <summary>
		/// Accepts a boxed decimal or any value whose text parses as a decimal under the current
		/// culture; for example, a stored string "42.5" gives 42.5, while "abc" gives null.
		/// </summary>
		public decimal? SectionProgress
		{
			get
			{
				var val = this["SectionProgress"];
				if (val == null)
					return null;
				if (val is decimal)
					return (decimal)val;
				if (decimal.TryParse(val.ToString(), out decimal result))
					return result;
				return null;
			}
			set { this["SectionProgress"] = value; }
		}

		public object Thumbnail { get { return this[nameof(Thumbnail)]; } set { this[nameof(Thumbnail)] = value; } }

		/// <summary>
		/// Convert.ToInt32 turns null, through the ?? 0, into 0 and also accepts a stored long or
		/// numeric string; for example, a stored 3L gives 3.
		/// </summary>
		public int PictureCount { get { return Convert.ToInt32(this[nameof(PictureCount)] ?? 0); } set { this[nameof(PictureCount)] = value; } }

		public int CaCount { get { return Convert.ToInt32(this[nameof(CaCount)] ?? 0); } set { this[nameof(CaCount)] = value; } }

		public bool Transient { get; set; }

		/// <summary>
		/// Builds a debug line, for example: Text [Q1] 1.2 "Name" followed by the Id; null strings
		/// print as empty.
		/// </summary>
		public override string ToString()
		{
			return $"{QuestionTemplate} [{QuestionName}] {QuestionNumber} \"{Label}\" {Id}";
		}
	}
}
