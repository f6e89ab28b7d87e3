/*
 * Gives typed access to one survey header row held in an Entity: each property reads and writes
 * the entity's indexer under its own name, casting the stored object to the property type. The
 * config members keep a HeaderConfig as JSON text in the HeaderConfig column, deserialized afresh
 * on each GetConfig call, so changes to a returned config persist only through SetConfig. Reload
 * copies another header's values into this one.
 */
using Velvobex.Portable.Database;
using Newtonsoft.Json;
using System;

namespace Velvobex.Portable.Models.Survey
{
	public class ClientSurveyHeader : Entity
	{
		/// <summary>
		/// The caller supplies the table name, which is passed straight to the Entity base.
		/// </summary>
		public ClientSurveyHeader(string tableName) : base(tableName) { }

		/// <summary>
		/// HasValue guards the cast, because unboxing null to Guid throws; an unset Id reads as
		/// Guid.Empty. The Guid? properties below cast directly and read null instead.
		/// </summary>
		public Guid Id { get { return HasValue(nameof(Id)) ? (Guid)this[nameof(Id)] : default(Guid); } set { this[nameof(Id)] = value; } }
		public string Name { get { return (string)this[nameof(Name)]; } set { this[nameof(Name)] = value; } }
		public string TemplateName { get { return (string)this[nameof(TemplateName)]; } set { this[nameof(TemplateName)] = value; } }
		public string SurveyNumber { get { return (string)this[nameof(SurveyNumber)]; } set { this[nameof(SurveyNumber)] = value; } }
		public Guid? SurveyTemplateId { get { return (Guid?)this[nameof(SurveyTemplateId)]; } set { this[nameof(SurveyTemplateId)] = value; } }
		public Guid? ParentTableId { get { return (Guid?)this[nameof(ParentTableId)]; } set { this[nameof(ParentTableId)] = value; } }
		public Guid? BuildingId { get { return (Guid?)this[nameof(BuildingId)]; } set { this[nameof(BuildingId)] = value; } }
		public Guid? AreaId { get { return (Guid?)this[nameof(AreaId)]; } set { this[nameof(AreaId)] = value; } }
		public Guid? ObjectId { get { return (Guid?)this[nameof(ObjectId)]; } set { this[nameof(ObjectId)] = value; } }
		public Guid? __User { get { return (Guid?)this[nameof(__User)]; } set { this[nameof(__User)] = value; } }
		public Guid? __InsertId { get { return (Guid?)this[nameof(__InsertId)]; } set { this[nameof(__InsertId)] = value; } }
		public Guid? __UpdateId { get { return (Guid?)this[nameof(__UpdateId)]; } set { this[nameof(__UpdateId)] = value; } }
		public Guid? __Processed { get { return (Guid?)this[nameof(__Processed)]; } set { this[nameof(__Processed)] = value; } }
		/// <summary>
		/// A null column reads as false through GetValueOrDefault, while a write always stores a
		/// non-null bool.
		/// </summary>
		public bool IsInternal { get { return ((bool?)this[nameof(IsInternal)]).GetValueOrDefault(false); } set { this[nameof(IsInternal)] = value; } }
		public bool ShowWarning { get { return ((bool?)this[nameof(ShowWarning)]).GetValueOrDefault(false); } set { this[nameof(ShowWarning)] = value; } }
		/// <summary>
		/// Convert.ToInt32 accepts any stored numeric type: null reads as 0, a long 7 as 7, and a
		/// decimal 2.5 as 2 by banker's rounding.
		/// </summary>
		public int SurveyOrder { get { return Convert.ToInt32(this[nameof(SurveyOrder)] ?? 0); } set { this[nameof(SurveyOrder)] = value; } }
		/// <summary>
		/// The progress columns hold decimals, as the progress query writes them.
		/// </summary>
		public decimal? SurveyQuestionCount { get { return (decimal?)this[nameof(SurveyQuestionCount)]; } set { this[nameof(SurveyQuestionCount)] = value; } }
		public decimal? SurveyAnsweredCount { get { return (decimal?)this[nameof(SurveyAnsweredCount)]; } set { this[nameof(SurveyAnsweredCount)] = value; } }
		public decimal? CompulsoryQuestionCount { get { return (decimal?)this[nameof(CompulsoryQuestionCount)]; } set { this[nameof(CompulsoryQuestionCount)] = value; } }
		public decimal? CompulsoryAnsweredCount { get { return (decimal?)this[nameof(CompulsoryAnsweredCount)]; } set { this[nameof(CompulsoryAnsweredCount)] = value; } }
		public decimal? ScoringValue { get { return (decimal?)this[nameof(ScoringValue)]; } set { this[nameof(ScoringValue)] = value; } }
		/// <summary>
		/// Unboxing needs the stored object to be a DateTimeOffset or null; a stored DateTime would
		/// throw InvalidCastException here.
		/// </summary>
		public DateTimeOffset? Created { get { return (DateTimeOffset?)this[nameof(Created)]; } set { this[nameof(Created)] = value; } }
		public DateTimeOffset? Updated { get { return (DateTimeOffset?)this[nameof(Updated)]; } set { this[nameof(Updated)] = value; } }
		public DateTimeOffset? Completed { get { return (DateTimeOffset?)this[nameof(Completed)]; } set { this[nameof(Completed)] = value; } }
		public DateTimeOffset? Archived { get { return (DateTimeOffset?)this[nameof(Archived)]; } set { this[nameof(Archived)] = value; } }
		public DateTimeOffset? SentForReview { get { return (DateTimeOffset?)this[nameof(SentForReview)]; } set { this[nameof(SentForReview)] = value; } }
		public DateTimeOffset? Rejected { get { return (DateTimeOffset?)this[nameof(Rejected)]; } set { this[nameof(Rejected)] = value; } }

		/// <summary>
		/// The HeaderConfig column holds the header's JSON; an empty column reads as a new config.
		/// </summary>
		public HeaderConfig GetConfig()
		{
			// Using as makes a missing or non-string value read the same as an empty column.
			var json = this["HeaderConfig"] as string;
			return string.IsNullOrEmpty(json) ? new HeaderConfig() : JsonConvert.DeserializeObject<HeaderConfig>(json);
		}

		public void SetConfig(HeaderConfig config)
		{
			// With Json.NET's default settings, null members are written as JSON null and come
			// back as null.
			this["HeaderConfig"] = JsonConvert.SerializeObject(config);
		}

		/// <summary>
		/// Takes over the stored values of a freshly read header, leaving no pending changes.
		/// </summary>
		public void Reload(ClientSurveyHeader header)
		{
			BeginInitialize();
			// Only names the other header reports are overwritten; values this header holds under
			// other names stay as they were.
			foreach (var name in header.GetProperties())
			{
				this[name] = header[name];
			}
			EndInitialize();
			Reset();
		}
	}
}
