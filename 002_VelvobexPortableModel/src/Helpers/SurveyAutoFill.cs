/*
 * JSON shape for survey auto-fill data: a list of answers, each holding a nested list of child
 * answers, written under short property keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Velvobex.Portable.Model.Helpers
{
    public class SurveyAutoFill
    {
        public SurveyAutoFill()
        {
            // Both constructors create empty lists, so an instance built in code never has a null
            // Answers or Children.
            Answers = new List<SurveyAutoFillAnswer>();
        }

        [JsonProperty("sa")]
        public List<SurveyAutoFillAnswer> Answers { get; set; }
    }

    public class SurveyAutoFillAnswer
    {
        public SurveyAutoFillAnswer()
        {
            Children = new List<SurveyAutoFillAnswer>();
        }

        [JsonProperty("n")]
        public string Name { get; set; }

        [JsonProperty("t")]
        public string Template { get; set; }

        /// <summary>
        /// After deserialization, this holds whatever Json.NET produced for the JSON token, such as
        /// a long, a double, a string or a JToken.
        /// </summary>
        [JsonProperty("v")]
        public object Value { get; set; }

        [JsonProperty("l")]
        public string Label { get; set; }

        [JsonProperty("sp")]
        public decimal? SectionProgress { get; set; }

        [JsonProperty("i")]
        public decimal? RepeatableItemIndex { get; set; }

        [JsonProperty("c")]
        public List<SurveyAutoFillAnswer> Children { get; set; }
    }
}
