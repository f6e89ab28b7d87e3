/*
 * Typed access to one survey question row held in an Entity, with each property reading and
 * writing the indexer under its own name and casting to the property type.
 */
using Velvobex.Portable.Database;
using System;

namespace Velvobex.Portable.Models.Survey
{
	public class ClientSurveyQuestion : Entity
	{
		public ClientSurveyQuestion(string tableName) : base(tableName) { }

		/// <summary>
		/// HasValue guards the Guid unboxing, so an unset Id reads as Guid.Empty instead of
		/// throwing.
		/// </summary>
		public Guid Id { get { return HasValue(nameof(Id)) ? (Guid)this[nameof(Id)] : default(Guid); } set { this[nameof(Id)] = value; } }
		public string Name { get { return (string)this[nameof(Name)]; } set { this[nameof(Name)] = value; } }
		public string Label { get { return (string)this[nameof(Label)]; } set { this[nameof(Label)] = value; } }
		public string Template { get { return (string)this[nameof(Template)]; } set { this[nameof(Template)] = value; } }
		/// <summary>
		/// Configuration is kept as raw text; this class does not parse it.
		/// </summary>
		public string Configuration { get { return (string)this[nameof(Configuration)]; } set { this[nameof(Configuration)] = value; } }
		public string ManualNumber { get { return (string)this[nameof(ManualNumber)]; } set { this[nameof(ManualNumber)] = value; } }
		public string AutoNumber { get { return (string)this[nameof(AutoNumber)]; } set { this[nameof(AutoNumber)] = value; } }
		public string HelpText { get { return (string)this[nameof(HelpText)]; } set { this[nameof(HelpText)] = value; } }
		public string ImportanceLabel { get { return (string)this[nameof(ImportanceLabel)]; } set { this[nameof(ImportanceLabel)] = value; } }
		/// <summary>
		/// Unlike the header's flags, these bool? reads keep null, so callers must decide what an
		/// unset flag means.
		/// </summary>
		public bool? Compulsory { get { return (bool?)this[nameof(Compulsory)]; } set { this[nameof(Compulsory)] = value; } }
		public bool? DisableAutoNumber { get { return (bool?)this[nameof(DisableAutoNumber)]; } set { this[nameof(DisableAutoNumber)] = value; } }
		public bool? ScoringEnabled { get { return (bool?)this[nameof(ScoringEnabled)]; } set { this[nameof(ScoringEnabled)] = value; } }
		public Guid? ParentSurveyQuestionId { get { return (Guid?)this[nameof(ParentSurveyQuestionId)]; } set { this[nameof(ParentSurveyQuestionId)] = value; } }
		/// <summary>
		/// The stored object must be a boxed decimal or null; any other numeric type fails the
		/// cast.
		/// </summary>
		public decimal? ProgressCount { get { return (decimal?)this[nameof(ProgressCount)]; } set { this[nameof(ProgressCount)] = value; } }
	}
}
