/*
 * Describes a survey question that can nest child questions. It carries numbering, scoring and a
 * configuration string that is read as URL-encoded name=value pairs. DataContractSerializer sends
 * only the [DataMember] properties, so the four Guid id properties are left out of that
 * serialization.
 */
using System.Collections.Generic;
using System;
using System.Runtime.Serialization;

namespace Velvobex.Portable.Models
{
    [DataContract]
    public class SurveyQuestion
    {
        public Guid SurveyQuestionId { get; set; }
        [DataMember]
        public string Configuration { get; set; }
        [DataMember]
        public string Label { get; set; }
        [DataMember]
        public string Name { get; set; }
        public Guid? ParentSurveyQuestionId { get; set; }
        [DataMember]
        public int SortOrder { get; set; }

        [DataMember]
        public int SortOrderGlobal { get; set; }

        [DataMember]
        public string AutoNumber { get; set; }
        [DataMember]
        public string ManualNumber { get; set; }
        [DataMember]
        public bool? DisableAutoNumber { get; set; }

        public Guid? SurveyTemplateId { get; set; }
        [DataMember]
        public string Template { get; set; }
        [DataMember]
        public string Code { get; set; }
        [DataMember]
        public string __Key { get; set; }
        [DataMember]
        public string ImportanceLabel { get; set; }
        [DataMember]
        public string HelpText { get; set; }
        [DataMember]
        public bool Compulsory { get; set; }
        [DataMember]
        public int? ProgressCount { get; set; }

        public Guid? SurveyQuestionTemplateId { get; set; }
        /// <summary>
        /// Children nest recursively, which forms a tree of questions.
        /// </summary>
        [DataMember]
        public IList<SurveyQuestion> Children { get; set; }

        [DataMember]
        public bool? AutoFillEnabled { get; set; }

        [DataMember]
        public bool? ScoringEnabled { get; set; }

        [DataMember]
        public int? ScoringWeight { get; set; }

        [DataMember]
        public int? ScoringIgnoreValue { get; set; }

        [DataMember]
        public int? ScoringMaxValue { get; set; }

        /// <summary>
        /// Splits Configuration on &amp; and each pair on =, then unescapes the key and returns the
        /// unescaped value of the first exact, case-sensitive match. A blank configuration or no
        /// match returns defaultValue. Example: "min=1&amp;label=Hello%20World" with name label
        /// gives "Hello World".
        /// </summary>
        public string GetConfigurationValue(string name, string defaultValue = null)
        {
            if (string.IsNullOrWhiteSpace(Configuration))
            {
                return defaultValue;
            }

            foreach (var pair in Configuration.Split('&'))
            {
                var keypair = pair.Split('=');
                if (Uri.UnescapeDataString(keypair[0]) == name)
                {
                    // Uri.UnescapeDataString decodes only %XX escapes, so a + in a value stays a
                    // +.
                    return Uri.UnescapeDataString(keypair[1]);
                }
            }

            return defaultValue;
        }
    }
}
