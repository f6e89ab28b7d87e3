/*
 * Survey template holding questions plus scoring and auto-fill settings. DataContractSerializer
 * serializes only the [DataMember] properties, so the id, Created, Status, User, Group and
 * UserName are left out.
 */
using System.Collections.Generic;
using System;
using System.Runtime.Serialization;

namespace Velvobex.Portable.Models
{
    [DataContract]
    public class SurveyTemplate
    {
         public Guid SurveyTemplateId {get;set;}
        public DateTimeOffset Created {get;set;}
        [DataMember]
        public string Name {get;set;}
        [DataMember]
        public string Description {get;set;}
        public SurveyTemplateStatus Status {get;set;}
        public System.Guid? User {get;set;}
        public System.Guid? Group {get;set;}
        [DataMember]
        public string SurveyType {get;set;}
        [DataMember]
        public string Product { get; set; }
        [DataMember]
        public IList<SurveyQuestion> Questions {get;set;}
		[DataMember]
        public bool? ScoringEnabled {get;set;}
        [DataMember]
        public bool? AutoFillEnabled {get;set;}
        [DataMember]
        public string AutoFillExpression {get;set;}
        [DataMember]
        public string TemplateConfig {get;set;}

        public string UserName { get; set; }
    }
}
