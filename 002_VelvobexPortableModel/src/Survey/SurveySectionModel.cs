/*
 * Typed view over a ClrObject: each property except parentModel reads and writes the inherited
 * indexer under its own key name, casting the stored value to the property's type.
 */
using System.Collections.Generic;
using Velvobex.Portable.Models.Survey;

namespace Velvobex.Portable.Model.Survey
{
	public class SurveySectionModel : ClrObject
	{
		public ClientSurveyAnswer answer
		{
			get
			{
				return (ClientSurveyAnswer) this["answer"];
			}
			set
			{
				this["answer"] = value;
			}
		}

		public IList<SurveyAnswerModel> models
		{
			get
			{
				return (IList<SurveyAnswerModel>) this["models"];
			}
			set
			{
				this["models"] = value;
			}
		}

		public decimal? RepeatableItemIndex
		{
			get
			{
				return (decimal?) this["RepeatableItemIndex"];
			}
			set
			{
				this["RepeatableItemIndex"] = value;
			}
		}

		public bool ShowContextMenu
		{
			get
			{
				return (bool) this["ShowContextMenu"];
			}
			set
			{
				this["ShowContextMenu"] = value;
			}
		}

		public double Opacity
		{
			get
			{
				return (double) this["Opacity"];
			}
			set
			{
				this["Opacity"] = value;
			}
		}

		/// <summary>
		/// Held as an ordinary auto-property, so unlike the others it is not part of the indexed
		/// values.
		/// </summary>
		public SurveyAnswerModel parentModel { get; set; }

		public void Remove()
		{
		}
	}
}
