/*
 * Typed Entity wrappers for survey templates, plus plain data types the survey code passes around.
 * The template exposes its columns through indexer-backed properties; the corrective action and
 * answer picture entities expose none, so their values are reached only through the Entity base.
 */
using Velvobex.Portable.Database;
using System;

namespace Velvobex.Portable.Models.Survey
{
	public class ClientSurveyTemplate : Entity
	{
		public ClientSurveyTemplate(string tableName) : base(tableName) { }

		/// <summary>
		/// An unset Id reads as Guid.Empty; the HasValue check keeps the unboxing from throwing.
		/// </summary>
		public Guid Id { get { return HasValue(nameof(Id)) ? (Guid)this[nameof(Id)] : default(Guid); } set { this[nameof(Id)] = value; } }
		public string Name { get { return (string)this[nameof(Name)]; } set { this[nameof(Name)] = value; } }
		public string Product { get { return (string)this[nameof(Product)]; } set { this[nameof(Product)] = value; } }
		public string TemplateConfig { get { return (string)this[nameof(TemplateConfig)]; } set { this[nameof(TemplateConfig)] = value; } }
		public string AutoFillExpression { get { return (string)this[nameof(AutoFillExpression)]; } set { this[nameof(AutoFillExpression)] = value; } }
		public bool? AutoFillEnabled { get { return (bool?)this[nameof(AutoFillEnabled)]; } set { this[nameof(AutoFillEnabled)] = value; } }
	}

	public class ClientSurveyCorrectiveAction : Entity
	{
		public ClientSurveyCorrectiveAction(string tableName) : base(tableName) { }
	}

	public class ClientSurveyAnswerPicture : Entity
	{
		public ClientSurveyAnswerPicture(string tableName) : base(tableName) { }
	}

	public class ClientSurveyKeyValue
	{
		public string Key { get; set; }
		public object Value { get; set; }
		/// <summary>
		/// Pairs a raw key and value with a question; Value is kept as an untyped object.
		/// </summary>
		public ClientSurveyQuestion Question { get; set; }
	}

	/// <summary>
	/// A repeater that still lacks items, as the repeater query returns it.
	/// </summary>
	public class RepeaterCompletionProgress
	{
		public Guid RepeaterId { get; set; }
		public string RepeaterNumber { get; set; }
		public string RepeaterLabel { get; set; }
		public string RepeaterPath { get; set; }
		/// <summary>
		/// Both counts are decimals, as in the header's progress columns.
		/// </summary>
		public decimal RequiredNumberOfItems { get; set; }
		public decimal ActualNumberOfItems { get; set; }
	}
}
