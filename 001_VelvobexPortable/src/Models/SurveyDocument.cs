/*
 * Data contract with two serialized members: a document id and its name.
 */
using System;
using System.Runtime.Serialization;


namespace Velvobex.Portable.Models
{
	[DataContract]
	public class SurveyDocument
	{
        [DataMember]
		public Guid SurveyDocumentId {get;set;}
        [DataMember]
		public string Name {get;set;}
	}
}
