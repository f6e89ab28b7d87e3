/*
 * Declares the survey data contract: headers, templates, questions and answers, corrective actions
 * and their pictures, list-picker options and autofill lookups. It also covers progress updates,
 * export and deletion. Many members come in pairs where the second overload adds a nullable
 * customerId, and several take an isSupervisor flag. Reads return model types or EntityStub lists,
 * while writes take a model or Guid ids.
 */
using Velvobex.Portable.Database;
using Velvobex.Portable.Models;
using Velvobex.Portable.Models.Survey;
using Velvobex.Portable.Query;
using System;
using System.Collections.Generic;

namespace Velvobex.Portable.Repositories
{
    public interface IClientSurveyRepository
    {
        /// <summary>
        /// GetHeader has three overloads: by id alone, with isSupervisor, and with isSupervisor
        /// plus a nullable customerId.
        /// </summary>
        ClientSurveyHeader GetHeader(Guid headerId, bool isSupervisor);

        ClientSurveyHeader GetHeader(Guid headerId, bool isSupervisor, Guid? customerId);

        ClientSurveyHeader GetHeader(Guid headerId);

        /// <summary>
        /// Returns a nullable owner Guid and also reports processed through an out parameter.
        /// Because it is out, it is always assigned when the call returns normally, even if the
        /// owner is null.
        /// </summary>
        Guid? GetHeaderOwner(Guid headerId, out bool processed);

        string TemplateConfigByHeaderId(Guid headerId);

        ClientSurveyTemplate GetTemplate(Guid templateId);

        IList<ClientSurveyTemplate> GetTemplates(string product);

        ClientSurveyAnswer GetAnswer(Guid id);

        ClientSurveyAnswer GetAnswer(Guid id, Guid? customerId);

        /// <summary>
        /// The light overloads take a string array of field names, so only a chosen set of fields
        /// is requested.
        /// </summary>
        ClientSurveyAnswer GetAnswerLight(Guid id, string[] fields);

        ClientSurveyAnswer GetAnswerLight(Guid id, string[] fields, Guid? customerId);

        ClientSurveyQuestion GetQuestion(Guid id);
        ClientSurveyQuestion GetQuestion(Guid id, Guid? customerId);

        IList<ClientSurveyQuestion> GetAllQuestionsForTemplateId(Guid templateId, Guid? parentQuestionId);

        /// <summary>
        /// Results are plain strings rather than question models, and the flag says whether
        /// non-compulsory questions are included.
        /// </summary>
        IList<string> GetUnansweredQuestionSummary(Guid headerId, Guid templateId, bool includeNonCompulsory);

        /// <summary>
        /// The save and process flags are separate bools passed alongside the template, user,
        /// reference, name, optional parent table id and order.
        /// </summary>
        ClientSurveyHeader CreateSurveyHeader(ClientSurveyTemplate template, Guid userId, string userName, string reference, string name, Guid? parentTableId, int surveyOrder, bool isInternal, bool save, bool process);

        /// <summary>
        /// repeatableItemIndex is a nullable decimal, and DuplicateRepeaterItem below likewise uses
        /// decimal indices.
        /// </summary>
        IList<ClientSurveyAnswer> GetAnswersForChildQuestions(Guid headerId, Guid? parentQuestionId, decimal? repeatableItemIndex);

        IList<ClientSurveyAnswer> GetAnswersForParentAnswer(Guid headerId, Guid? parentAnswerId);

        IList<EntityStub> GetAnswersIndicesForRepeat(Guid headerId, Guid parentAnswerId, bool isSupervisor);

        IList<EntityStub> GetAnswersIndicesForRepeat(Guid headerId, Guid parentAnswerId, bool isSupervisor, Guid? customerId);

        void UpdateEntityProgress(Entity surveyHeader);

        void UpdateEntityProgress(Entity surveyHeader, Guid? customerId);

        void UpdateProgress(ClientSurveyHeader surveyHeader);

        void UpdateProgress(ClientSurveyHeader surveyHeader, Guid? customerId);

        void UpdateSectionProgress(ClientSurveyAnswer answer);

        void UpdateSectionProgress(ClientSurveyAnswer answer, Guid? customerId);

        void DeleteAnswer(ClientSurveyAnswer answer);

        void DeleteAnswerChildren(ClientSurveyAnswer answer);

        EntityCollection GetCAStates();

        byte[] GetThumbnail(Guid? answerId);

        byte[] GetPicture(Guid? answerId);

        /// <summary>
        /// The name field arrives as a Func&lt;string&gt; and the filter as an
        /// Action&lt;DBSelectQuery&gt;. The caller thus supplies the column through a delegate and
        /// edits the select query directly.
        /// </summary>
        IList<EntityStub> GetListPickerOptions(string tableName, Func<string> nameField, string filterFields, string orderFields, Action<DBSelectQuery> applyFilter, string searchText);

        IList<EntityStub> GetListPickerOptions(string tableName, Func<string> nameField, string filterFields, string orderFields, Action<DBSelectQuery> applyFilter, string searchText, Guid? customerId);

        EntityStub GetOptionEntity(string tableName, Guid id);

        EntityStub GetOptionEntity(string tableName, Guid id, Guid? customerId);

        /// <summary>
        /// Takes a nullable header id, an onlyIncomplete flag and a product string, and returns an
        /// int count.
        /// </summary>
        int GetCorrectiveActoinsCount(Guid? onlyForSurveyHeaderId, bool onlyIncomplete, string product);

        IList<ClientSurveyAnswerPicture> GetAnswerPictures(Guid answerId, bool isSupervisor);

        Entity GetAnswerPictureEntity(Guid answerPictureId, bool isSupervisor);

        byte[] GetAnswerPictureThumbnail(Guid answerPictureId);

        byte[] GetPictureThumbnail(Guid correctiveActionId);

        byte[] GetAnswerPicture(Guid answerPictureId);

        byte[] GetCorrectiveActionPicture(Guid pictureId);

        /// <summary>
        /// This delete returns an int, while the corrective action picture delete below returns
        /// void.
        /// </summary>
        int DeleteAnswerPicture(Guid answerPictureId);

        void DeleteCorrectiveActionPicture(Guid pictureId);

        void DeleteCorrectiveAction(Guid correctiveActionId);

        int GetCorrectiveActionsCountForHeader(Guid headerId);

        IList<ClientSurveyCorrectiveAction> GetCorrectiveActions(Guid? answerId, string product, bool isSupervisor);

        /// <summary>
        /// signature defaults to false.
        /// </summary>
        IList<ClientCorrectiveActionPicture> GetCorrectiveActionPictures(Guid correctiveActionId, bool signature = false);

        ClientSurveyCorrectiveAction GetCorrectiveAction(Guid id);

        /// <summary>
        /// A SurveyConfig can be obtained from a template, or from a product plus raw template
        /// config JSON and a nullable customer id.
        /// </summary>
        Models.Survey.SurveyConfig GetSurveyConfig(ClientSurveyTemplate template);

        Model.Survey.SurveyTemplateConfig GetTemplateConfig(Guid templateId);

        Models.Survey.SurveyConfig GetSurveyConfig(string product, string templateConfigJson, Guid? customerId);

        /// <summary>
        /// These three each take a header id and an array of answer ids and return EntityStub
        /// lists.
        /// </summary>
        IList<EntityStub> GetMissingCorrectiveActions(Guid headerId, Guid[] answerIds);

        IList<EntityStub> GetMissingPictures(Guid headerId, Guid[] answerIds);

        IList<EntityStub> GetMissingNotes(Guid headerId, Guid[] answerIds);

        IList<RepeaterCompletionProgress> GetUnansweredMandatoryRepeaters(Guid headerId, Guid templateId);

        void ProcessSurveyHeader(ClientSurveyHeader header);

        void ExportSurveyHeader(ClientSurveyHeader header);

        /// <summary>
        /// This overload adds an export log action string and an export id Guid.
        /// </summary>
        void ExportSurveyHeader(ClientSurveyHeader header, string exportLogAction, Guid exportId);

        void DeleteSurveyHeader(Guid headerId, Guid? userId, string surveyNumber);

        IList<ClientSurveyAnswer> GetExternalDependants(Guid surveyTemplateId, ClientSurveyAnswer answer);

        IList<ClientSurveyAnswer> GetExternalDependants(Guid surveyTemplateId, ClientSurveyAnswer answer, Guid? customerId);

        string GenerateSurveyReference(Guid userId, string userName);

        /// <summary>
        /// parentQuestionId and result both default to null; the result parameter has the same type
        /// as the return value.
        /// </summary>
        Dictionary<string, ClientSurveyKeyValue> GetSurveyHeaderAnswerDictionary(Guid surveyTemplateId, Guid surveyHeaderId, Guid? parentQuestionId = null, Dictionary<string, ClientSurveyKeyValue> result = null);

        /// <summary>
        /// values is an IDictionary, so the Dictionary from GetSurveyHeaderAnswerDictionary can be
        /// passed directly. Besides the returned string, allMatched and a nullable group Guid come
        /// back through out parameters.
        /// </summary>
        string ParseExpression(string expression, IDictionary<string, ClientSurveyKeyValue> values, out bool allMatched, out Guid? group);

        LookUp GetAutoFillLookup(Guid surveyTemplateId, string autoFillKey);

        /// <summary>
        /// group has the same nullable Guid type as ParseExpression's out group, so that output can
        /// be passed straight in here.
        /// </summary>
        void SetAutoFillLookupJson(Guid customerId, Guid surveyTemplateId, string autoFillKey, string json, Guid? group);

        void DeleteAutoFilledSurveyAnswers(Guid surveyHeaderId);

        IList<LookUp> GetCorrectiveActionPictureTypes(Guid customerId);

        /// <summary>
        /// Indices are decimal, matching repeatableItemIndex above; indexToCopy and newIndex are
        /// given separately.
        /// </summary>
        void DuplicateRepeaterItem(Guid userId, Guid repeaterAnswerId, decimal indexToCopy, decimal newIndex);
    }
}
